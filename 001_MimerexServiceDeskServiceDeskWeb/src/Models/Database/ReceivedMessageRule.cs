using System.Linq;
using Dapper;
using Dapper.Contrib.Extensions;
using Mimerex.API.Utils;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database
{
    /// <summary>
    /// A rule applied to received e-mails, in the order of OrderNum (1, 2, ...): when the
    /// conditions match, it can send a message, move the request to a service, resolve or delete
    /// it.
    /// </summary>
    [Table("dbo.ReceivedMessageRule")]
    public class ReceivedMessageRule
    {
        [Key]
        public virtual int id { get; set; }
        public virtual int OrderNum { get; set; }
        public virtual string RuleName { get; set; }
        public virtual string SubjectCondition { get; set; }
        public virtual string BodyCondition { get; set; }
        public virtual string SenderCondition { get; set; }
        public virtual string ReceiverCondition { get; set; }
        public virtual bool SendMessage { get; set; }
        public virtual string MailTo { get; set; }
        public virtual string MailSubject { get; set; }
        public virtual string MailText { get; set; }
        public virtual bool MoveRequestToService { get; set; }
        public virtual int? MoveToSectionId { get; set; }
        public virtual bool ResolveRequest { get; set; }
        public virtual bool DeleteRequest { get; set; }

        /// <summary>
        /// True when another rule (not the one with that id) has the name.
        /// </summary>
        public static bool IsNameTaken(int id, string ruleName)
        {
            using (var scope = ConnectionScope.Get())
            {
                return scope.Connection.ExecuteScalar<int>("SELECT COUNT(*) FROM ReceivedMessageRule WHERE RuleName = @ruleName AND id <> @id",
                    new { id, ruleName }, scope.Transaction) > 0;
            }
        }

        /// <summary>
        /// Saves the rule; a new one (id 0) is put last and gets its id.
        /// </summary>
        public static void CreateOrUpdate(ReceivedMessageRule rule)
        {
            using (var scope = ConnectionScope.Get())
            {
                if (rule.id == 0)
                {
                    rule.OrderNum = scope.Connection.ExecuteScalar<int>("SELECT ISNULL(MAX(OrderNum), 0) + 1 FROM ReceivedMessageRule", null, scope.Transaction);
                    scope.Connection.Insert<ReceivedMessageRule>(rule, scope.Transaction);
                }
                else
                {
                    // The order is changed only by MoveRule and RemoveRules.
                    rule.OrderNum = scope.Connection.ExecuteScalar<int>("SELECT OrderNum FROM ReceivedMessageRule WHERE id = @id", new { rule.id }, scope.Transaction);
                    scope.Connection.Update<ReceivedMessageRule>(rule, scope.Transaction);
                }
            }
        }

        /// <summary>
        /// Swaps the rules at the two positions.
        /// </summary>
        public static void MoveRule(int position, int newPosition)
        {
            using (var scope = ConnectionScope.Get())
            {
                scope.BeginTransaction();
                var ids = scope.Connection.Query<RulePosition>("SELECT id, OrderNum FROM ReceivedMessageRule WHERE OrderNum IN (@position, @newPosition)",
                    new { position, newPosition }, scope.Transaction).ToList();
                if (ids.Count == 2)
                {
                    foreach (var rule in ids)
                    {
                        scope.Connection.Execute("UPDATE ReceivedMessageRule SET OrderNum = @orderNum WHERE id = @id",
                            new { rule.id, orderNum = rule.OrderNum == position ? newPosition : position }, scope.Transaction);
                    }
                }
                scope.CommitTransaction();
            }
        }

        /// <summary>
        /// Removes the rules (ids comma separated); the positions they held (highest first) are
        /// closed up, so the rules after each one move up by one.
        /// </summary>
        public static void RemoveRules(string ids, int[] orders)
        {
            var ruleIds = ids.ToIntList();
            using (var scope = ConnectionScope.Get())
            {
                scope.BeginTransaction();
                scope.Connection.Execute("DELETE FROM ReceivedMessageRule WHERE id IN @ruleIds", new { ruleIds }, scope.Transaction);
                foreach (int order in orders)
                {
                    scope.Connection.Execute("UPDATE ReceivedMessageRule SET OrderNum = OrderNum - 1 WHERE OrderNum > @order", new { order }, scope.Transaction);
                }
                scope.CommitTransaction();
            }
        }

        private class RulePosition
        {
            public int id { get; set; }
            public int OrderNum { get; set; }
        }
    }
}
