using System;
using System.Collections.Generic;
using System.Linq;
using Dapper;
using Dapper.Contrib.Extensions;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database
{
    /// <summary>
    /// A rule of an SLA that raises an alert when a ticket is inactive for fInactiveHours, or
    /// that long before (negative: after) its deadline, first reaction deadline or internal target;
    /// the alert goes by mail (SendByEmail) to a role of the ticket (liToRoleStringId) and to the
    /// receivers in SlaAlertRuleReceiver, each time or repeated every fRepeatEveryHours, or in a
    /// daily summary at fSummarySendHour.
    /// </summary>
    [Table("dbo.tSlaAlertRule")]
    public class tSlaAlertRule
    {
        [Key]
        public virtual int id { get; set; }
        public virtual int liSlaId { get; set; }
        public virtual int? liToRoleStringId { get; set; }
        public virtual int? liInactiveRoleStringId { get; set; }
        public virtual double? fInactiveHours { get; set; }
        public virtual double? fDeadlineExpireHours { get; set; }
        public virtual double? FirstReactionExpireHours { get; set; }
        public virtual double? InternalTargetExpireHours { get; set; }
        public virtual double? fRepeatEveryHours { get; set; }
        public virtual double? fSummarySendHour { get; set; }
        public virtual DateTime? dSummaryLastSent { get; set; }
        public virtual int? TicketAlertSeverityId { get; set; }
        public virtual bool SendByEmail { get; set; }

        /// <summary>Key of the form error shown when the same rule exists already.</summary>
        [Computed]
        public bool AlreadyInDb { get; set; }

        /// <summary>
        /// No other rule of the SLA fires on the same event at the same time for the same role.
        /// </summary>
        public static bool RuleIsNotAlreadyInDatabase(tSlaAlertRule rule)
        {
            using (ScopeInfo scope = ConnectionScope.Get())
            {
                return scope.Connection.ExecuteScalar<int>(@"
SELECT COUNT(*) FROM tSlaAlertRule
WHERE liSlaId = @liSlaId AND id <> @id
    AND ((fInactiveHours IS NULL AND @fInactiveHours IS NULL) OR fInactiveHours = @fInactiveHours)
    AND ((fDeadlineExpireHours IS NULL AND @fDeadlineExpireHours IS NULL) OR fDeadlineExpireHours = @fDeadlineExpireHours)
    AND ((FirstReactionExpireHours IS NULL AND @FirstReactionExpireHours IS NULL) OR FirstReactionExpireHours = @FirstReactionExpireHours)
    AND ((InternalTargetExpireHours IS NULL AND @InternalTargetExpireHours IS NULL) OR InternalTargetExpireHours = @InternalTargetExpireHours)
    AND ((liToRoleStringId IS NULL AND @liToRoleStringId IS NULL) OR liToRoleStringId = @liToRoleStringId)",
                    new
                    {
                        rule.liSlaId,
                        rule.id,
                        rule.fInactiveHours,
                        rule.fDeadlineExpireHours,
                        rule.FirstReactionExpireHours,
                        rule.InternalTargetExpireHours,
                        rule.liToRoleStringId
                    }, scope.Transaction) == 0;
            }
        }

        /// <summary>
        /// Saves the rule (a new one when id is 0) and its receivers: the persons and groups in
        /// the remove lists stop receiving its alerts, those in the add lists start (comma
        /// separated ids).
        /// </summary>
        public static void CreateOrUpdate(tSlaAlertRule rule, string removePersonIds, string removeRoleIds, string addPersonIds, string addRoleIds)
        {
            Func<string, List<int>> ids = list => (list ?? string.Empty).Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(int.Parse).ToList();
            var entity = new tSlaAlertRule
            {
                id = rule.id,
                liSlaId = rule.liSlaId,
                liToRoleStringId = rule.liToRoleStringId,
                liInactiveRoleStringId = rule.liInactiveRoleStringId,
                fInactiveHours = rule.fInactiveHours,
                fDeadlineExpireHours = rule.fDeadlineExpireHours,
                FirstReactionExpireHours = rule.FirstReactionExpireHours,
                InternalTargetExpireHours = rule.InternalTargetExpireHours,
                fRepeatEveryHours = rule.fRepeatEveryHours,
                fSummarySendHour = rule.fSummarySendHour,
                dSummaryLastSent = rule.dSummaryLastSent,
                TicketAlertSeverityId = rule.TicketAlertSeverityId,
                SendByEmail = rule.SendByEmail
            };
            using (ScopeInfo scope = ConnectionScope.Get())
            {
                if (entity.id == 0)
                    rule.id = entity.id = (int)scope.Connection.Insert(entity, scope.Transaction);
                else
                    scope.Connection.Update(entity, scope.Transaction);

                var removePersons = ids(removePersonIds);
                var removeRoles = ids(removeRoleIds);
                if (removePersons.Any())
                    scope.Connection.Execute("DELETE FROM SlaAlertRuleReceiver WHERE SlaAlertRuleId = @ruleId AND PersonId IN @removePersons",
                        new { ruleId = entity.id, removePersons }, scope.Transaction);
                if (removeRoles.Any())
                    scope.Connection.Execute("DELETE FROM SlaAlertRuleReceiver WHERE SlaAlertRuleId = @ruleId AND RoleId IN @removeRoles",
                        new { ruleId = entity.id, removeRoles }, scope.Transaction);
                foreach (int personId in ids(addPersonIds))
                    scope.Connection.Insert(new SlaAlertRuleReceiver { SlaAlertRuleId = entity.id, PersonId = personId }, scope.Transaction);
                foreach (int roleId in ids(addRoleIds))
                    scope.Connection.Insert(new SlaAlertRuleReceiver { SlaAlertRuleId = entity.id, RoleId = roleId }, scope.Transaction);
            }
        }
    }
}
