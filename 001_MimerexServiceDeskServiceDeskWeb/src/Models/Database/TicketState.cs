using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Dapper;
using Dapper.Contrib.Extensions;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Repository.SD.Implementation;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database
{
    /// <summary>
    /// A state of a process (TicketType). The closed state has no TicketTypeId: all processes share
    /// it. Localized names come from TicketStateLoc for the reader's locale, else the state's own
    /// name.
    /// </summary>
    [Table("dbo.TicketState")]
    public class TicketState
    {
        /// <summary>TicketStateBehaviorId values, as the process editor names them.</summary>
        public enum TicketStateBehaviourEnum
        {
            New = TicketStateBehavior.BehaviorId.New,
            AssignedTo = TicketStateBehavior.BehaviorId.AssignedTo,
            Resolved = TicketStateBehavior.BehaviorId.Resolved,
            Relay = TicketStateBehavior.BehaviorId.Relay,
            Open = TicketStateBehavior.BehaviorId.Open,
            Closed = TicketStateBehavior.BehaviorId.Closed
        }

        /// <summary>TicketStateBehaviorId values, as the ticket screens name them.</summary>
        public enum TicketStateBehaviors
        {
            New = TicketStateBehavior.BehaviorId.New,
            Resolved = TicketStateBehavior.BehaviorId.Resolved,
            Close = TicketStateBehavior.BehaviorId.Closed
        }

        [Key]
        public virtual int id { get; set; }
        /// <summary>Column TicketState (a member cannot share its enclosing class's name).</summary>
        [Computed]
        public virtual string _TicketState { get; set; }
        public virtual int? TicketTypeId { get; set; }
        public virtual string Description { get; set; }
        public virtual string SolverInstructions { get; set; }
        public virtual int TicketStateBehaviorId { get; set; }
        public virtual bool TransitToAllStates { get; set; }
        public virtual bool CloseAfterSolution { get; set; }
        public virtual bool IsApprovalState { get; set; }
        public virtual int? OnRejectedStateId { get; set; }
        public virtual int? OnApprovalStateId { get; set; }
        public virtual int? OnCanceledStateId { get; set; }
        public virtual int? OnExpiredStateId { get; set; }
        public virtual int? ApprovalSchemaId { get; set; }
        public virtual int? ApprovalPersonId { get; set; }
        public virtual double? ApprovalExpirationHours { get; set; }
        public virtual bool ApprovalAutoStart { get; set; }
        public virtual string CustomMessageForApproverTemplate { get; set; }
        public virtual bool SendNotificationForRequester { get; set; }
        public virtual string CustomNotificationForRequesterTemplate { get; set; }
        public virtual bool PauseSla { get; set; }
        public virtual bool DisplayCommandMoveToService { get; set; }
        public virtual bool DisplayCommandAssignToSolver { get; set; }
        public virtual int? SolverGroupRoleId { get; set; }
        public virtual int Order { get; set; }
        public virtual int? CustomField1 { get; set; }
        public virtual DateTime? Removed { get; set; }

        /// <summary>The name in the reader's language (filled by the localized lookups).</summary>
        [Computed]
        public virtual string LocalizedState { get; set; }
        [Computed]
        public virtual string LocalizedInstructions { get; set; }
        /// <summary>Set by the state lists: the approval that the state starts takes a comment for the approver.</summary>
        [Computed]
        public bool ApprovalCommentForApproverEnabled { get; set; }

        public SuggestStateModel GetSuggestModel()
        {
            return new SuggestStateModel(id, LocalizedState, LocalizedInstructions) { SolverGroupRoleId = SolverGroupRoleId };
        }

        public override string ToString()
        {
            return LocalizedState ?? _TicketState;
        }

        #region statics

        /// <summary>
        /// The columns of TicketState with the localized name and instructions of locale @localeId;
        /// the caller appends its WHERE and ORDER BY.
        /// </summary>
        private const string LocalizedSelect = @"
SELECT TS.*, TS.TicketState AS _TicketState,
    ISNULL(TSL.TicketState, TS.TicketState) AS LocalizedState,
    ISNULL(TSL.SolverInstructions, TS.SolverInstructions) AS LocalizedInstructions
FROM TicketState TS
    LEFT JOIN TicketStateLoc TSL ON TSL.TicketStateId = TS.id AND TSL.LocaleId = @localeId
";

        private static int CurrentLocaleId()
        {
            return PersonPrincipal.CurrentPerson.LocaleId();
        }

        /// <summary>The state with its name in the current person's language, or null.</summary>
        public static TicketState Get(int id)
        {
            using (ScopeInfo scope = ConnectionScope.Get())
            {
                return scope.Connection.QueryFirstOrDefault<TicketState>(LocalizedSelect + "WHERE TS.id = @id",
                    new { id, localeId = CurrentLocaleId() }, scope.Transaction);
            }
        }

        public static TicketState GetById(int id)
        {
            return Get(id);
        }

        /// <summary>
        /// The state with the given behaviour in the process of the section (the closed state is
        /// the shared one); null when the process has none.
        /// </summary>
        public static TicketState GetByBehaviorId(TicketStateBehavior.BehaviorId behaviorId, int sectionId)
        {
            using (ScopeInfo scope = ConnectionScope.Get())
            {
                return scope.Connection.QueryFirstOrDefault<TicketState>(LocalizedSelect + @"
WHERE TS.TicketStateBehaviorId = @behaviorId AND TS.Removed IS NULL
    AND (TS.TicketTypeId = (SELECT TicketTypeId FROM tHdSection WHERE iHdSectionId = @sectionId)
        OR (TS.TicketTypeId IS NULL AND @behaviorId = @closed))
ORDER BY TS.[Order], TS.id",
                    new { behaviorId = (int)behaviorId, sectionId, closed = (int)TicketStateBehavior.BehaviorId.Closed, localeId = CurrentLocaleId() },
                    scope.Transaction);
            }
        }

        /// <summary>The state the ticket is in now.</summary>
        public static TicketState GetCurrentStateByTicketId(int ticketId)
        {
            using (ScopeInfo scope = ConnectionScope.Get())
            {
                return scope.Connection.QueryFirstOrDefault<TicketState>(LocalizedSelect + @"
WHERE TS.id = (SELECT TicketStateId FROM tHdTicket WHERE iHdTicketId = @ticketId)",
                    new { ticketId, localeId = CurrentLocaleId() }, scope.Transaction);
            }
        }

        /// <summary>
        /// The id of the state with the given behaviour in the ticket's process (the closed state
        /// is the shared one); 0 when there is none. activeOnly leaves removed states out.
        /// </summary>
        public static int GetTicketStateIdByBehavior(TicketStateBehavior.BehaviorId behaviorId, int ticketId, bool activeOnly)
        {
            using (ScopeInfo scope = ConnectionScope.Get())
            {
                return scope.Connection.QueryFirstOrDefault<int>(@"
SELECT TOP 1 TS.id FROM TicketState TS
WHERE TS.TicketStateBehaviorId = @behaviorId AND (@activeOnly = 0 OR TS.Removed IS NULL)
    AND (TS.TicketTypeId = (SELECT S.TicketTypeId FROM tHdTicket T JOIN tHdSection S ON S.iHdSectionId = T.liHdTicketHdSectionId WHERE T.iHdTicketId = @ticketId)
        OR (TS.TicketTypeId IS NULL AND @behaviorId = @closed))
ORDER BY TS.[Order], TS.id",
                    new { behaviorId = (int)behaviorId, ticketId, activeOnly = activeOnly ? 1 : 0, closed = (int)TicketStateBehavior.BehaviorId.Closed },
                    scope.Transaction);
            }
        }

        /// <summary>
        /// The state of the ticket's process that has the given name (0 as id when none): used
        /// when a state chosen for several tickets has to be found again in each ticket's process.
        /// </summary>
        public static TicketState GetByName(string name, int ticketId)
        {
            using (ScopeInfo scope = ConnectionScope.Get())
            {
                return scope.Connection.QueryFirstOrDefault<TicketState>(LocalizedSelect + @"
WHERE TS.TicketState = @name AND TS.Removed IS NULL
    AND (TS.TicketTypeId = (SELECT S.TicketTypeId FROM tHdTicket T JOIN tHdSection S ON S.iHdSectionId = T.liHdTicketHdSectionId WHERE T.iHdTicketId = @ticketId)
        OR TS.TicketTypeId IS NULL)
ORDER BY TS.[Order], TS.id",
                    new { name, ticketId, localeId = CurrentLocaleId() }, scope.Transaction) ?? new TicketState();
            }
        }

        /// <summary>The states of a process that are not removed, in their order.</summary>
        public static IEnumerable<TicketState> GetFromProcess(int ticketTypeId)
        {
            using (ScopeInfo scope = ConnectionScope.Get())
            {
                return scope.Connection.Query<TicketState>(LocalizedSelect + @"
WHERE TS.TicketTypeId = @ticketTypeId AND TS.Removed IS NULL
ORDER BY TS.[Order], TS.id",
                    new { ticketTypeId, localeId = CurrentLocaleId() }, scope.Transaction).ToList();
            }
        }

        /// <summary>True when the state closes the ticket as soon as it is resolved.</summary>
        public static bool GetCloseAfterSolution(int stateId)
        {
            using (ScopeInfo scope = ConnectionScope.Get())
            {
                return scope.Connection.QueryFirstOrDefault<bool?>("SELECT CloseAfterSolution FROM TicketState WHERE id = @stateId",
                    new { stateId }, scope.Transaction) ?? false;
            }
        }

        /// <summary>
        /// The state with its name and solver instructions in the language of the section (its
        /// DefaultLanguageId, else the reader's).
        /// </summary>
        public static async Task<TicketState> GetWithLocalInstructionsAsync(int id, int sectionId, CancellationToken cancellationToken)
        {
            using (ScopeInfo scope = ConnectionScope.Get())
            {
                int localeId = await scope.Connection.QueryFirstOrDefaultAsync<int?>(new CommandDefinition(
                    "SELECT DefaultLanguageId FROM tHdSection WHERE iHdSectionId = @sectionId", new { sectionId }, scope.Transaction,
                    cancellationToken: cancellationToken)) ?? CurrentLocaleId();
                return await scope.Connection.QueryFirstOrDefaultAsync<TicketState>(new CommandDefinition(
                    LocalizedSelect + "WHERE TS.id = @id", new { id, localeId }, scope.Transaction, cancellationToken: cancellationToken));
            }
        }

        /// <summary>
        /// The state's name in the language of the ticket's section (its DefaultLanguageId, else
        /// the reader's).
        /// </summary>
        public static string GetStateNameInSectionLanguage(int stateId, int ticketId)
        {
            using (ScopeInfo scope = ConnectionScope.Get())
            {
                int localeId = scope.Connection.QueryFirstOrDefault<int?>(@"
SELECT S.DefaultLanguageId FROM tHdTicket T JOIN tHdSection S ON S.iHdSectionId = T.liHdTicketHdSectionId
WHERE T.iHdTicketId = @ticketId", new { ticketId }, scope.Transaction) ?? CurrentLocaleId();
                return scope.Connection.QueryFirstOrDefault<TicketState>(LocalizedSelect + "WHERE TS.id = @stateId",
                    new { stateId, localeId }, scope.Transaction)?.LocalizedState;
            }
        }

        /// <summary>
        /// The ticket columns that the state requires and that are still empty on the ticket.
        /// </summary>
        public static IEnumerable<API.SD.Model.StateRequiredColumnModel> GetEmptyRequiredFieldsForState(int ticketId, int stateId)
        {
            return API.SD.Ticket.GetEmptyRequiredColumns(ticketId, stateId);
        }

        /// <summary>The rules that create related tickets when a ticket enters the state.</summary>
        public static IEnumerable<RelatedTicketRule> GetRelatedTicketRules(int stateId)
        {
            using (ScopeInfo scope = ConnectionScope.Get())
            {
                var rules = scope.Connection.Query<RelatedTicketRule>(
                    "SELECT * FROM RelatedTicketRule WHERE TicketStateId = @stateId ORDER BY id", new { stateId }, scope.Transaction).ToList();
                foreach (var rule in rules)
                    rule.TicketTemplate = scope.Connection.Get<TicketTemplate>(rule.TicketTemplateId, scope.Transaction);
                return rules;
            }
        }

        /// <summary>
        /// An approval can be put together by hand in this state (the state doesn't start a fixed
        /// approval of its own).
        /// </summary>
        public static bool IsAdHocApproval(int stateId)
        {
            return new TicketStateRepository().IsAdHocApprovalEnabled(stateId);
        }

        /// <summary>
        /// True when the approval message template of the named state (in the ticket's process,
        /// in the reader's language) has a place for the comment for the approver.
        /// </summary>
        public static bool IsCommentForApproverEnabledForState(int ticketId, string stateName)
        {
            using (ScopeInfo scope = ConnectionScope.Get())
            {
                string template = scope.Connection.QueryFirstOrDefault<string>(@"
SELECT ISNULL(TSL.CustomMessageForApproverTemplate, TS.CustomMessageForApproverTemplate)
FROM TicketState TS
    JOIN tHdSection S ON S.TicketTypeId = TS.TicketTypeId
    JOIN tHdTicket T ON T.liHdTicketHdSectionId = S.iHdSectionId
    LEFT JOIN TicketStateLoc TSL ON TSL.TicketStateId = TS.id AND TSL.LocaleId = @localeId
WHERE T.iHdTicketId = @ticketId AND TS.Removed IS NULL
    AND (TS.TicketState = @stateName OR TSL.TicketState = @stateName)",
                    new { ticketId, stateName, localeId = CurrentLocaleId() }, scope.Transaction);
                // No template of its own means the default message, which carries the comment.
                return template == null || template.Contains("[$CommentForApprover$]");
            }
        }

        /// <summary>
        /// Moving the ticket to the state needs the state change window: the state asks for
        /// columns the ticket hasn't filled, starts an approval that takes a comment, or notifies
        /// the requester with a comment.
        /// </summary>
        public static bool ShowStateChangeWindow(int ticketId, TicketState state)
        {
            if (state == null)
                return false;
            if (GetEmptyRequiredFieldsForState(ticketId, state.id).Any())
                return true;
            if (state.IsApprovalState && state.ApprovalAutoStart && IsCommentForApproverEnabledForState(ticketId, state._TicketState))
                return true;
            return state.SendNotificationForRequester && ChangeTicketStateModel.IsCommentForRequesterEnabledForState(ticketId, state.id);
        }

        #endregion
    }
}
