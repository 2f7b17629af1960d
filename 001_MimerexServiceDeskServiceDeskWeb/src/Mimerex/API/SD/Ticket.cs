using System;
using System.Collections.Generic;
using System.Linq;
using Dapper;
using Mimerex.API.SD.Exceptions;
using Mimerex.API.SD.Model;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Exceptions;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;
using ActKind = Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database.tActKind.ActKind;
using ApiTicket = Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database.tHdTicket;
using IHtmlTextModel = Mimerex.API.Common.Model.IHtmlTextModel;

namespace Mimerex.API.SD
{
    /// <summary>
    /// Ticket operations: creation with the first act, state, solver, deadline, section, SLA and
    /// resolution changes, each written as an act and logged in TicketChange.
    /// </summary>
    public static class Ticket
    {
        /// <summary>TicketStateBehaviorId of the state a new ticket gets.</summary>
        internal const int NewStateBehavior = 1;
        /// <summary>TicketStateBehaviorId of the resolved state.</summary>
        internal const int ResolvedStateBehavior = 3;
        /// <summary>TicketStateBehaviorId of the closed state.</summary>
        internal const int ClosedStateBehavior = 11;
        /// <summary>TicketRelationTypeBehaviorId of the parent/child relation.</summary>
        internal const int ParentChildRelationBehavior = 3;

        [Flags]
        public enum ChangeSolverFlags
        {
            Default = 0,
            /// <summary>The ticket keeps its state; without it a new ticket moves to its first state after assignment.</summary>
            DisablePassToSolver = 1,
            NoCheckRequiredColumns = 2,
            DisableNotificationForCurrentUser = 4
        }

        [Flags]
        public enum ChangeDeadlineFlags
        {
            DontNotifyUser = 1
        }

        [Flags]
        public enum ResolveFlags
        {
            IgnoreSolverTemplate = 1
        }

        /// <summary>Whether a ticket is handed to a solver or to a solver group.</summary>
        public enum SolverAssignMode
        {
            Person,
            Group
        }

        [Flags]
        public enum RemoveFlags
        {
            NoFlag = 0,
            /// <summary>No act records the removal or restoration.</summary>
            NoAct = 1
        }

        public enum ChangeSlaReason
        {
            UserRequest,
            SectionChange,
            RequesterChange
        }

        private class TicketRow
        {
            public int iHdTicketId { get; set; }
            public int TicketStateId { get; set; }
            public int liHdTicketHdSectionId { get; set; }
            public int liHdTicketUserPersonId { get; set; }
            public int? liHdTicketSolverPersonId { get; set; }
            public int? SolverGroupRoleId { get; set; }
            public int? ApprovalId { get; set; }
            public DateTime? dHdTicket { get; set; }
            public DateTime? dHdTicketDeadline { get; set; }
            public int liHdTicketSlaId { get; set; }
        }

        private class SectionRow
        {
            public int iHdSectionId { get; set; }
            public int? TicketTypeId { get; set; }
            public string TicketNameTemplate { get; set; }
            public string sHdSectionMessageTagPrefix { get; set; }
            public string sHdSectionMessageTagSuffix { get; set; }
            public string CustomFeedbackUrl { get; set; }
        }

        private class StateRow
        {
            public int id { get; set; }
            public int? TicketTypeId { get; set; }
            public int TicketStateBehaviorId { get; set; }
            public bool TransitToAllStates { get; set; }
            public bool IsApprovalState { get; set; }
            public bool ApprovalAutoStart { get; set; }
            public int? ApprovalSchemaId { get; set; }
            public int? ApprovalPersonId { get; set; }
            public double? ApprovalExpirationHours { get; set; }
        }

        private static TicketRow Load(ScopeInfo scope, int ticketId)
        {
            var ticket = scope.Connection.QueryFirstOrDefault<TicketRow>(@"
SELECT iHdTicketId, TicketStateId, liHdTicketHdSectionId, liHdTicketUserPersonId, liHdTicketSolverPersonId,
    SolverGroupRoleId, ApprovalId, dHdTicket, dHdTicketDeadline, liHdTicketSlaId
FROM tHdTicket WHERE iHdTicketId = @ticketId AND dHdTicketRemoved IS NULL",
                new { ticketId }, scope.Transaction);
            if (ticket == null)
                throw new TicketNotFoundException(ticketId);
            return ticket;
        }

        public static ApiTicket GetById(int ticketId)
        {
            using (ScopeInfo scope = ConnectionScope.Get())
            {
                return scope.Connection.QueryFirstOrDefault<ApiTicket>(
                    "SELECT * FROM tHdTicket WHERE iHdTicketId = @ticketId", new { ticketId }, scope.Transaction);
            }
        }

        /// <summary>
        /// Creates the ticket in its section's initial state (the state of the section's process
        /// with the new-ticket behaviour), writes its first act and links its objects; fills the
        /// new id and starting act id into model.Ticket and returns it.
        /// </summary>
        public static ApiTicket Create(NewTicketModel model)
        {
            ApiTicket ticket = model.Ticket;
            using (ScopeInfo scope = ConnectionScope.Get())
            {
                var section = scope.Connection.QueryFirstOrDefault<SectionRow>(@"
SELECT iHdSectionId, TicketTypeId, TicketNameTemplate, sHdSectionMessageTagPrefix, sHdSectionMessageTagSuffix
FROM tHdSection WHERE iHdSectionId = @sectionId AND dHdSectionRemoved IS NULL",
                    new { sectionId = ticket.liHdTicketHdSectionId }, scope.Transaction);
                if (section == null)
                    throw new ValidationException("liHdTicketHdSectionId", Localization.ChooseSection);

                int? stateId = InitialStateId(scope, section.TicketTypeId);
                if (stateId == null)
                    throw new ValidationException("liHdTicketHdSectionId", Localization.InvalidValue);

                if (string.IsNullOrEmpty(ticket.sHdTicket) && model.CreateSubjectFromTemplate)
                    ticket.sHdTicket = section.TicketNameTemplate;
                if (string.IsNullOrEmpty(ticket.sHdTicket))
                    throw new ValidationException("sHdTicket", Localization.EnterRequestName);

                ticket.TicketStateId = stateId.Value;
                if (ticket.dHdTicket == null)
                    ticket.dHdTicket = DateTime.UtcNow;
                if (ticket.RequestedForPersonId == 0)
                    ticket.RequestedForPersonId = ticket.liHdTicketUserPersonId;
                // A form that shows no priority gives none: the ticket gets the default one (as PriorityCalculator
                // answers for a section that shows neither impact nor urgency).
                if (ticket.Priority == null)
                    ticket.Priority = Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database.TicketPriority.Default();

                if (!model.IgnoreRequiredColumns)
                {
                    // The properties marked Ignore are no columns: they load other rows.
                    var values = ticket.GetType().GetProperties().Where(p => p.GetIndexParameters().Length == 0 && !p.IsDefined(typeof(Mimerex.API.Utils.IgnoreAttribute), true))
                        .ToDictionary(p => p.Name, p => p.GetValue(ticket), StringComparer.OrdinalIgnoreCase);
                    var empty = EmptyRequiredColumns(scope, values, stateId.Value).ToList();
                    if (empty.Any())
                        throw new RequiredFieldsException(empty);
                }

                var parameters = new DynamicParameters(ticket);
                ticket.iHdTicketId = scope.Connection.ExecuteScalar<int>(@"
INSERT INTO tHdTicket (sHdTicket, liHdTicketHdSectionId, liHdTicketUserPersonId, RequestedForPersonId, liHdTicketSlaId,
    TicketStateId, dHdTicket, dHdTicketReceived, dHdTicketDeadline, liHdTicketSolverPersonId, SolverGroupRoleId,
    Priority, Impact, Urgency, RelatedAccountId, sHdTicketDeviceCode, sHdTicketGroup, mHdTicketNotice,
    sHdTicketUser, sHdTicketUserEmail, sHdTicketUserPhone, sHdTicketUserCompany, LastActionDate)
VALUES (@sHdTicket, @liHdTicketHdSectionId, @liHdTicketUserPersonId, @RequestedForPersonId, @liHdTicketSlaId,
    @TicketStateId, @dHdTicket, GETUTCDATE(), @dHdTicketDeadline, @liHdTicketSolverPersonId, @SolverGroupRoleId,
    @Priority, @Impact, @Urgency, @RelatedAccountId, @sHdTicketDeviceCode, @sHdTicketGroup, @mHdTicketNotice,
    @sHdTicketUser, @sHdTicketUserEmail, @sHdTicketUserPhone, @sHdTicketUserCompany, GETUTCDATE());
SELECT CAST(SCOPE_IDENTITY() AS INT)", parameters, scope.Transaction);

                // The SLA's deadlines (the given deadline kept), counted in its opening hours from the creation.
                var deadlines = scope.Connection.QueryFirst(@"
UPDATE tHdTicket SET
    dHdTicketDeadline = ISNULL(dHdTicketDeadline, (SELECT dbo.fDeadline(S.liOpeningHoursId, tHdTicket.dHdTicket, S.nSlaDeadlineHours) FROM tSla S WHERE S.iSlaId = tHdTicket.liHdTicketSlaId)),
    FirstReactionDeadline = (SELECT dbo.fDeadline(S.liOpeningHoursId, tHdTicket.dHdTicket, S.nSlaReactionHours) FROM tSla S WHERE S.iSlaId = tHdTicket.liHdTicketSlaId)
WHERE iHdTicketId = @id;
SELECT dHdTicketDeadline, FirstReactionDeadline FROM tHdTicket WHERE iHdTicketId = @id", new { id = ticket.iHdTicketId }, scope.Transaction);
                ticket.dHdTicketDeadline = deadlines.dHdTicketDeadline;
                ticket.FirstReactionDeadline = deadlines.FirstReactionDeadline;

                // The message tag that mails about the ticket carry in their subject.
                ticket.sHdTicketMessageTag = section.sHdSectionMessageTagPrefix + ticket.iHdTicketId + section.sHdSectionMessageTagSuffix;
                scope.Connection.Execute("UPDATE tHdTicket SET sHdTicketMessageTag = @tag WHERE iHdTicketId = @id",
                    new { tag = ticket.sHdTicketMessageTag, id = ticket.iHdTicketId }, scope.Transaction);

                var initial = model.InitialActModel ?? new InitialActSettings();
                int authorId = initial.ActAuthor?.iPersonId ?? ticket.liHdTicketUserPersonId;
                var actSettings = new ActCreateSettings
                {
                    Cost = initial.Cost,
                    ActTo = initial.ActTo,
                    ActCc = initial.ActCc,
                    MessageId = initial.MessageId,
                    ActCreated = initial.ActCreated,
                    ShowToRequester = true,
                    IgnoreRights = true
                };
                int actId = Act.Insert(scope, ticket.iHdTicketId, ticket.sHdTicket, model.Description?.Html, authorId,
                    initial.ToPerson?.iPersonId, (int)(initial.ActKind ?? ActKind.Email), actSettings);
                ticket.liHdTicketStartingActId = actId;
                scope.Connection.Execute("UPDATE tHdTicket SET liHdTicketStartingActId = @actId WHERE iHdTicketId = @id",
                    new { actId, id = ticket.iHdTicketId }, scope.Transaction);

                if (model.LinkedObjects != null)
                {
                    foreach (int nodeId in model.LinkedObjects.Distinct())
                        scope.Connection.Execute("INSERT INTO TicketNode (TicketId, NodeId) VALUES (@ticketId, @nodeId)",
                            new { ticketId = ticket.iHdTicketId, nodeId }, scope.Transaction);
                }

                // With exactly one solver in the section the ticket goes straight to them.
                if (model.AssignSolver && ticket.liHdTicketSolverPersonId == null)
                {
                    int solverId = Section.GetOnlySolverId(ticket.iHdTicketId, ticket.liHdTicketHdSectionId);
                    if (solverId > 0)
                    {
                        scope.Connection.Execute("UPDATE tHdTicket SET liHdTicketSolverPersonId = @solverId WHERE iHdTicketId = @id",
                            new { solverId, id = ticket.iHdTicketId }, scope.Transaction);
                        ticket.liHdTicketSolverPersonId = solverId;
                    }
                }

                return ticket;
            }
        }

        internal static int? InitialStateId(ScopeInfo scope, int? processId)
        {
            return scope.Connection.QueryFirstOrDefault<int?>(@"
SELECT TOP 1 id FROM TicketState
WHERE TicketTypeId = @processId AND TicketStateBehaviorId = @behavior AND Removed IS NULL
ORDER BY [Order], id",
                new { processId, behavior = NewStateBehavior }, scope.Transaction);
        }

        /// <summary>
        /// The ticket columns that the state requires and that are empty on the given ticket.
        /// </summary>
        private static IEnumerable<StateRequiredColumnModel> EmptyRequiredColumns(ScopeInfo scope, IDictionary<string, object> ticket, int stateId)
        {
            var required = scope.Connection.Query<StateRequiredColumnModel>(@"
SELECT C.iColumnId AS ColumnId, C.sTable, C.sColumn, C.sTitle, C.sTitle AS LocalizedTitle
FROM TicketStateRequiredColumn R
    JOIN tColumn C ON C.iColumnId = R.ColumnId
WHERE R.TicketStateId = @stateId AND C.sTable = 'tHdTicket' AND C.Removed IS NULL",
                new { stateId }, scope.Transaction);
            foreach (var column in required)
            {
                if (!ticket.TryGetValue(column.sColumn, out object value))
                    continue;
                if (value == null || (value is string s && s.Length == 0) || (value is int i && i == 0 && column.sColumn != "Priority"))
                    yield return column;
            }
        }

        /// <summary>
        /// The ticket columns that the state requires and that are still empty on the ticket.
        /// </summary>
        public static IEnumerable<StateRequiredColumnModel> GetEmptyRequiredColumns(int ticketId, int stateId)
        {
            using (ScopeInfo scope = ConnectionScope.Get())
            {
                var row = (IDictionary<string, object>)scope.Connection.QueryFirstOrDefault("SELECT * FROM tHdTicket WHERE iHdTicketId = @ticketId", new { ticketId }, scope.Transaction);
                if (row == null)
                    throw new TicketNotFoundException(ticketId);
                return EmptyRequiredColumns(scope, new Dictionary<string, object>(row, StringComparer.OrdinalIgnoreCase), stateId).ToList();
            }
        }

        /// <summary>
        /// Moves the ticket to another state of its process. The process must allow the step
        /// (a TicketStateRelation from the current state, or a current state that may go to all
        /// states); a running approval and unfilled required columns stop it. Returns false when
        /// the ticket already is in that state.
        /// </summary>
        public static bool ChangeState(int ticketId, int stateId, int? authorId, ChangeTicketStateSettingsModel settings)
        {
            settings = settings ?? new ChangeTicketStateSettingsModel();
            using (ScopeInfo scope = ConnectionScope.Get())
            {
                var ticket = Load(scope, ticketId);
                if (ticket.TicketStateId == stateId)
                    return false;

                var processId = scope.Connection.QueryFirstOrDefault<int?>(
                    "SELECT TicketTypeId FROM tHdSection WHERE iHdSectionId = @sectionId", new { sectionId = ticket.liHdTicketHdSectionId }, scope.Transaction);
                var target = scope.Connection.QueryFirstOrDefault<StateRow>(@"
SELECT id, TicketTypeId, TicketStateBehaviorId, TransitToAllStates, IsApprovalState, ApprovalAutoStart, ApprovalSchemaId, ApprovalPersonId, ApprovalExpirationHours
FROM TicketState WHERE id = @stateId AND Removed IS NULL",
                    new { stateId }, scope.Transaction);
                // The closed state is shared by all processes (no TicketTypeId).
                if (target == null || (target.TicketTypeId != null && target.TicketTypeId != processId))
                    throw new ValidationException("TicketStateId", Localization.InvalidValue);

                var current = scope.Connection.QueryFirstOrDefault<StateRow>(
                    "SELECT id, TicketTypeId, TicketStateBehaviorId, TransitToAllStates FROM TicketState WHERE id = @stateId",
                    new { stateId = ticket.TicketStateId }, scope.Transaction);
                bool allowed = (current != null && current.TransitToAllStates) || scope.Connection.ExecuteScalar<int>(
                    "SELECT COUNT(*) FROM TicketStateRelation WHERE BeginTicketStateId = @begin AND EndTicketStateId = @end",
                    new { begin = ticket.TicketStateId, end = stateId }, scope.Transaction) > 0;
                // The state an approval's result leads to is reached whatever the process's steps.
                if (!allowed && !settings.SolverReopen && !settings.IsAfterApproval)
                    throw new ValidationException("TicketStateId", Localization.InvalidValue);

                if (ticket.ApprovalId != null && !settings.IgnoreApprovalCheck)
                    throw new ApprovalInProgressException(Localization.ApprovingIsInProgress);

                if (!settings.IgnoreRequiredColumns)
                {
                    // Dapper's dynamic rows are dictionaries of column name and value.
                    var values = new Dictionary<string, object>((IDictionary<string, object>)scope.Connection.QueryFirst("SELECT * FROM tHdTicket WHERE iHdTicketId = @ticketId", new { ticketId }, scope.Transaction), StringComparer.OrdinalIgnoreCase);
                    var empty = EmptyRequiredColumns(scope, values, stateId).ToList();
                    if (empty.Any())
                        throw new RequiredFieldsException(empty);
                }

                int author = authorId ?? ticket.liHdTicketUserPersonId;
                scope.Connection.Execute(@"
UPDATE tHdTicket SET TicketStateId = @stateId, LastActionDate = GETUTCDATE(),
    dHdTicketResolved = CASE WHEN @resolved = 1 THEN GETUTCDATE() WHEN @reopen = 1 THEN NULL ELSE dHdTicketResolved END,
    liHdTicketResolvedPersonId = CASE WHEN @resolved = 1 THEN @author WHEN @reopen = 1 THEN NULL ELSE liHdTicketResolvedPersonId END,
    ClosedDate = CASE WHEN @closed = 1 THEN GETUTCDATE() ELSE ClosedDate END,
    ClosedByPersonId = CASE WHEN @closed = 1 THEN @author ELSE ClosedByPersonId END
WHERE iHdTicketId = @ticketId",
                    new
                    {
                        ticketId,
                        stateId,
                        author,
                        resolved = target.TicketStateBehaviorId == ResolvedStateBehavior ? 1 : 0,
                        closed = target.TicketStateBehaviorId == ClosedStateBehavior ? 1 : 0,
                        reopen = target.TicketStateBehaviorId == NewStateBehavior || settings.SolverReopen ? 1 : 0
                    }, scope.Transaction);

                WriteChangeAct(scope, ticketId, author, settings.Message, settings.Cost, null);
                if (settings.LogChange)
                    NewTicketChange(ticketId, author, "tHdTicket", "TicketStateId", ticket.TicketStateId, stateId);

                // A state that starts its approval by itself does so now, by its schema or its person.
                if (target.IsApprovalState && target.ApprovalAutoStart && !settings.IsAfterApproval)
                {
                    if (target.ApprovalSchemaId != null)
                        Approval.EnterBySchema(ticketId, target.ApprovalSchemaId.Value, author, settings.ApprovalNoticeModel);
                    else if (target.ApprovalPersonId != null)
                        Approval.EnterByPerson(ticketId, target.ApprovalPersonId.Value, target.ApprovalExpirationHours ?? 0, author, settings.ApprovalNoticeModel);
                }
                return true;
            }
        }

        /// <summary>
        /// Hands the ticket to a solver and/or solver group (both null hands it back to the
        /// operator); returns the id of the act that records it.
        /// </summary>
        public static int ChangeSolverOrGroup(int ticketId, int? solverId, int? groupId, IHtmlTextModel message, CostModel cost, int? authorId, ChangeSolverFlags flags)
        {
            using (ScopeInfo scope = ConnectionScope.Get())
            {
                var ticket = Load(scope, ticketId);
                int author = authorId ?? ticket.liHdTicketUserPersonId;
                // -1 keeps the ticket's current solver or group, as in MoveToSection.
                solverId = solverId == -1 ? ticket.liHdTicketSolverPersonId : solverId;
                groupId = groupId == -1 ? ticket.SolverGroupRoleId : groupId;

                scope.Connection.Execute(@"
UPDATE tHdTicket SET liHdTicketSolverPersonId = @solverId, SolverGroupRoleId = @groupId, LastActionDate = GETUTCDATE()
WHERE iHdTicketId = @ticketId", new { ticketId, solverId, groupId }, scope.Transaction);

                int actId = Act.Insert(scope, ticketId, null, message?.Html, author, solverId, (int)ActKind.ChangeSolver,
                    new ActCreateSettings { Cost = cost, IgnoreRights = true });
                NewTicketChange(ticketId, author, "tHdTicket", "liHdTicketSolverPersonId", ticket.liHdTicketSolverPersonId, solverId);
                NewTicketChange(ticketId, author, "tHdTicket", "SolverGroupRoleId", ticket.SolverGroupRoleId, groupId);

                // A new ticket that gets a solver moves on to its process's first state after
                // assignment, unless the caller keeps the state.
                if (!flags.HasFlag(ChangeSolverFlags.DisablePassToSolver) && (solverId != null || groupId != null))
                {
                    var behavior = scope.Connection.ExecuteScalar<int>("SELECT TicketStateBehaviorId FROM TicketState WHERE id = @id",
                        new { id = ticket.TicketStateId }, scope.Transaction);
                    int? next = behavior == NewStateBehavior ? Section.GetFirstStateAfterAssign(scope, ticket.TicketStateId) : null;
                    if (next != null)
                        ChangeState(ticketId, next.Value, author, new ChangeTicketStateSettingsModel
                        {
                            IgnoreRequiredColumns = flags.HasFlag(ChangeSolverFlags.NoCheckRequiredColumns),
                            IgnoreApprovalCheck = true
                        });
                }
                return actId;
            }
        }

        /// <summary>
        /// Sets a new deadline and records it in an act; returns the act's id.
        /// </summary>
        public static int ChangeDeadline(int ticketId, DateTime deadline, IHtmlTextModel message, CostModel cost = null, ChangeDeadlineFlags flags = 0)
        {
            using (ScopeInfo scope = ConnectionScope.Get())
            {
                var ticket = Load(scope, ticketId);
                int author = CurrentPersonIdOr(ticket.liHdTicketUserPersonId);
                scope.Connection.Execute(@"
UPDATE tHdTicket SET dHdTicketDeadline = @deadline, OriginalDeadline = ISNULL(OriginalDeadline, dHdTicketDeadline), LastActionDate = GETUTCDATE()
WHERE iHdTicketId = @ticketId", new { ticketId, deadline }, scope.Transaction);
                int actId = Act.Insert(scope, ticketId, null, message?.Html, author, null, (int)ActKind.SystemEvent,
                    new ActCreateSettings { Cost = cost, ShowToRequester = !flags.HasFlag(ChangeDeadlineFlags.DontNotifyUser), IgnoreRights = true });
                NewTicketChange(ticketId, author, "tHdTicket", "dHdTicketDeadline", ticket.dHdTicketDeadline, deadline);
                return actId;
            }
        }

        /// <summary>
        /// Moves the ticket to another section. When the new section runs another process the
        /// ticket starts again in that process's initial state. A solver or group of -1 keeps the
        /// current one. Returns the id of the act that records the move.
        /// </summary>
        public static int MoveToSection(int ticketId, int sectionId, IHtmlTextModel message, CostModel cost, int authorId, int? newSolverId = -1, int? newSolverGroupId = -1)
        {
            using (ScopeInfo scope = ConnectionScope.Get())
            {
                var ticket = Load(scope, ticketId);
                var processes = scope.Connection.Query<int?>(
                    "SELECT TicketTypeId FROM tHdSection WHERE iHdSectionId IN (@oldId, @newId) ORDER BY CASE WHEN iHdSectionId = @oldId THEN 0 ELSE 1 END",
                    new { oldId = ticket.liHdTicketHdSectionId, newId = sectionId }, scope.Transaction).ToList();
                if (processes.Count < (ticket.liHdTicketHdSectionId == sectionId ? 1 : 2))
                    throw new ValidationException("liHdTicketHdSectionId", Localization.ChooseSection);

                int stateId = ticket.TicketStateId;
                if (processes[0] != processes[processes.Count - 1])
                    stateId = InitialStateId(scope, processes[processes.Count - 1])
                        ?? throw new ValidationException("liHdTicketHdSectionId", Localization.InvalidValue);

                int? solverId = newSolverId == -1 ? ticket.liHdTicketSolverPersonId : newSolverId;
                int? groupId = newSolverGroupId == -1 ? ticket.SolverGroupRoleId : newSolverGroupId;
                scope.Connection.Execute(@"
UPDATE tHdTicket SET liHdTicketHdSectionId = @sectionId, TicketStateId = @stateId, liHdTicketSolverPersonId = @solverId,
    SolverGroupRoleId = @groupId, LastActionDate = GETUTCDATE()
WHERE iHdTicketId = @ticketId", new { ticketId, sectionId, stateId, solverId, groupId }, scope.Transaction);

                int actId = Act.Insert(scope, ticketId, null, message?.Html, authorId, null, (int)ActKind.SystemEvent,
                    new ActCreateSettings { Cost = cost, IgnoreRights = true });
                NewTicketChange(ticketId, authorId, "tHdTicket", "liHdTicketHdSectionId", ticket.liHdTicketHdSectionId, sectionId);
                if (stateId != ticket.TicketStateId)
                    NewTicketChange(ticketId, authorId, "tHdTicket", "TicketStateId", ticket.TicketStateId, stateId);
                return actId;
            }
        }

        /// <summary>
        /// Resolves the ticket: moves it to its process's resolved state with the resolution
        /// message; a back date must lie between the ticket's creation and now. Returns the act id.
        /// </summary>
        public static int Resolve(int ticketId, int personId, IHtmlTextModel message, CostModel cost, DateTime? backResolved, ResolveFlags flags)
        {
            using (ScopeInfo scope = ConnectionScope.Get())
            {
                var ticket = Load(scope, ticketId);
                if (backResolved != null && (backResolved > DateTime.UtcNow || (ticket.dHdTicket != null && backResolved < ticket.dHdTicket)))
                    throw new BackResolveException(Localization.InvalidValue);

                int? resolvedStateId = scope.Connection.QueryFirstOrDefault<int?>(@"
SELECT TOP 1 TS.id FROM TicketState TS
    JOIN tHdSection S ON S.TicketTypeId = TS.TicketTypeId
WHERE S.iHdSectionId = @sectionId AND TS.TicketStateBehaviorId = @behavior AND TS.Removed IS NULL
ORDER BY TS.[Order], TS.id", new { sectionId = ticket.liHdTicketHdSectionId, behavior = ResolvedStateBehavior }, scope.Transaction);
                if (resolvedStateId == null)
                    throw new ValidationException("TicketStateId", Localization.InvalidValue);

                ChangeState(ticketId, resolvedStateId.Value, personId, new ChangeTicketStateSettingsModel { IgnoreApprovalCheck = false });
                int actId = Act.Insert(scope, ticketId, null, message?.Html, personId, ticket.liHdTicketUserPersonId, (int)ActKind.Email,
                    new ActCreateSettings { Cost = cost, ShowToRequester = true, ActCreated = backResolved, IgnoreRights = true });
                if (backResolved != null)
                    scope.Connection.Execute("UPDATE tHdTicket SET dHdTicketResolved = @backResolved WHERE iHdTicketId = @ticketId",
                        new { ticketId, backResolved }, scope.Transaction);
                return actId;
            }
        }

        /// <summary>
        /// Gives the ticket another SLA; the deadline is recomputed from the creation time and
        /// the SLA's solution time.
        /// </summary>
        public static void ChangeSla(int ticketId, int slaId, int? authorId, ChangeSlaReason reason)
        {
            using (ScopeInfo scope = ConnectionScope.Get())
            {
                var ticket = Load(scope, ticketId);
                scope.Connection.Execute(@"
UPDATE tHdTicket SET liHdTicketSlaId = @slaId,
    dHdTicketDeadline = ISNULL(DATEADD(minute, CAST((SELECT nSlaDeadlineHours FROM tSla WHERE iSlaId = @slaId) * 60 AS INT), dHdTicket), dHdTicketDeadline)
WHERE iHdTicketId = @ticketId", new { ticketId, slaId }, scope.Transaction);
                NewTicketChange(ticketId, authorId ?? CurrentPersonIdOr(ticket.liHdTicketUserPersonId), "tHdTicket", "liHdTicketSlaId", ticket.liHdTicketSlaId, slaId);
            }
        }

        /// <summary>
        /// Records a change of one ticket value in TicketChange; whole numbers also go into the
        /// Int columns so that lookups by value id work.
        /// </summary>
        public static void NewTicketChange(int ticketId, int personId, string tableName, string columnName, object oldValue, object newValue, int? columnId = null)
        {
            using (ScopeInfo scope = ConnectionScope.Get())
            {
                scope.Connection.Execute(@"
INSERT INTO TicketChange (TicketId, PersonId, Created, TableName, ColumnName, ColumnId, ValueOld, ValueNew, ValueOldInt, ValueNewInt)
VALUES (@ticketId, @personId, GETUTCDATE(), @tableName, @columnName, @columnId, @valueOld, @valueNew, @valueOldInt, @valueNewInt)",
                    new
                    {
                        ticketId,
                        personId,
                        tableName,
                        columnName,
                        columnId,
                        valueOld = oldValue?.ToString(),
                        valueNew = newValue?.ToString(),
                        valueOldInt = oldValue as int?,
                        valueNewInt = newValue as int?
                    }, scope.Transaction);
            }
        }

        /// <summary>
        /// The subject template of the section, or null when it has none.
        /// </summary>
        public static string GetTicketNameTemplate(int sectionId)
        {
            using (ScopeInfo scope = ConnectionScope.Get())
            {
                return scope.Connection.QueryFirstOrDefault<string>("SELECT TicketNameTemplate FROM tHdSection WHERE iHdSectionId = @sectionId",
                    new { sectionId }, scope.Transaction);
            }
        }

        /// <summary>
        /// True when no ticket linked to this one as its child (a relation of the parent/child
        /// type, behaviour 3, with this ticket at its begin) is still open (resolved or closed).
        /// </summary>
        public static bool HasClosedAllChildTickets(int ticketId)
        {
            using (ScopeInfo scope = ConnectionScope.Get())
            {
                return scope.Connection.ExecuteScalar<int>(@"
SELECT COUNT(*) FROM TicketRelation R
    JOIN TicketRelationType RT ON RT.id = R.TicketRelationTypeId
    JOIN tHdTicket T ON T.iHdTicketId = R.EndHdTicketId
    JOIN TicketState TS ON TS.id = T.TicketStateId
WHERE R.BeginHdTicketId = @ticketId AND R.Removed IS NULL AND RT.TicketRelationTypeBehaviorId = @parentChild
    AND T.dHdTicketRemoved IS NULL AND TS.TicketStateBehaviorId NOT IN (@resolved, @closed)",
                    new { ticketId, parentChild = ParentChildRelationBehavior, resolved = ResolvedStateBehavior, closed = ClosedStateBehavior }, scope.Transaction) == 0;
            }
        }

        /// <summary>
        /// Writes one ticket column (a column name checked against tColumn, so no other text
        /// reaches the statement) and logs the change.
        /// </summary>
        public static void UpdateColumnValue(int ticketId, string columnName, string value)
        {
            using (ScopeInfo scope = ConnectionScope.Get())
            {
                bool known = scope.Connection.ExecuteScalar<int>("SELECT COUNT(*) FROM tColumn WHERE sTable = 'tHdTicket' AND sColumn = @columnName",
                    new { columnName }, scope.Transaction) > 0;
                if (!known || columnName.Any(c => !char.IsLetterOrDigit(c) && c != '_'))
                    throw new ValidationException(columnName, Localization.InvalidValue);
                scope.Connection.Execute("UPDATE tHdTicket SET " + columnName + " = @value WHERE iHdTicketId = @ticketId",
                    new { ticketId, value }, scope.Transaction);
            }
        }

        /// <summary>
        /// Removes the ticket (softly: dHdTicketRemoved is set): an act records who removed it
        /// (unless NoAct) and the change is logged. A ticket removed already stays as it is.
        /// </summary>
        public static void Remove(int ticketId, int personId, RemoveFlags flags)
        {
            using (ScopeInfo scope = ConnectionScope.Get())
            {
                bool exists = scope.Connection.ExecuteScalar<int>("SELECT COUNT(*) FROM tHdTicket WHERE iHdTicketId = @ticketId",
                    new { ticketId }, scope.Transaction) > 0;
                if (!exists)
                    throw new TicketNotFoundException(ticketId);
                var removed = scope.Connection.QueryFirstOrDefault<DateTime?>(
                    "SELECT dHdTicketRemoved FROM tHdTicket WHERE iHdTicketId = @ticketId", new { ticketId }, scope.Transaction);
                if (removed != null)
                    return;

                DateTime now = DateTime.UtcNow;
                scope.Connection.Execute("UPDATE tHdTicket SET dHdTicketRemoved = @now, LastActionDate = @now WHERE iHdTicketId = @ticketId",
                    new { ticketId, now }, scope.Transaction);
                if (!flags.HasFlag(RemoveFlags.NoAct))
                    Act.Insert(scope, ticketId, null, null, personId, null, (int)ActKind.SystemEvent,
                        new ActCreateSettings { IgnoreRights = true, ActOperation = Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database.tActOperation.ActOperation.Delete });
                NewTicketChange(ticketId, personId, "tHdTicket", "dHdTicketRemoved", null, now);
            }
        }

        /// <summary>
        /// Brings a removed ticket back: it is no longer removed, an act records who restored it
        /// (unless NoAct) and the change is logged.
        /// </summary>
        public static void RestoreRemoved(int ticketId, int personId, RemoveFlags flags)
        {
            using (ScopeInfo scope = ConnectionScope.Get())
            {
                var removed = scope.Connection.QueryFirstOrDefault<DateTime?>(
                    "SELECT dHdTicketRemoved FROM tHdTicket WHERE iHdTicketId = @ticketId", new { ticketId }, scope.Transaction);
                bool exists = scope.Connection.ExecuteScalar<int>("SELECT COUNT(*) FROM tHdTicket WHERE iHdTicketId = @ticketId",
                    new { ticketId }, scope.Transaction) > 0;
                if (!exists)
                    throw new TicketNotFoundException(ticketId);
                if (removed == null)
                    return;

                scope.Connection.Execute("UPDATE tHdTicket SET dHdTicketRemoved = NULL, LastActionDate = GETUTCDATE() WHERE iHdTicketId = @ticketId",
                    new { ticketId }, scope.Transaction);
                if (!flags.HasFlag(RemoveFlags.NoAct))
                    Act.Insert(scope, ticketId, null, null, personId, null, (int)ActKind.SystemEvent,
                        new ActCreateSettings { IgnoreRights = true, ActOperation = Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database.tActOperation.ActOperation.Create });
                NewTicketChange(ticketId, personId, "tHdTicket", "dHdTicketRemoved", removed, null);
            }
        }

        /// <summary>
        /// The notification the requester gets when the ticket moves to the state: the state's
        /// template for requesters in the language localeId (its own text where it has no
        /// translation), with comment in the place of [$CommentForRequester$] and, with
        /// evaluateVariables, the ticket's variables filled in. Empty when the state sends none.
        /// </summary>
        public static string GetChangeStateTemplate(int ticketId, int stateId, int localeId, bool evaluateVariables, IHtmlTextModel comment)
        {
            string template;
            using (ScopeInfo scope = ConnectionScope.Get())
            {
                template = scope.Connection.QueryFirstOrDefault<string>(@"
SELECT ISNULL(TSL.CustomNotificationForRequesterTemplate, TS.CustomNotificationForRequesterTemplate)
FROM TicketState TS
    LEFT JOIN TicketStateLoc TSL ON TSL.TicketStateId = TS.id AND TSL.LocaleId = @localeId
WHERE TS.id = @stateId AND TS.SendNotificationForRequester = 1",
                    new { stateId, localeId }, scope.Transaction);
            }
            if (string.IsNullOrEmpty(template))
                return comment?.Html ?? string.Empty;

            var extra = new Dictionary<string, string> { { "[$CommentForRequester$]", comment?.Html ?? string.Empty } };
            if (!evaluateVariables)
                return template.Replace("[$CommentForRequester$]", comment?.Html ?? string.Empty);
            System.Globalization.CultureInfo culture;
            try
            {
                culture = new System.Globalization.CultureInfo(localeId);
            }
            catch (System.Globalization.CultureNotFoundException)
            {
                culture = System.Globalization.CultureInfo.CurrentCulture;
            }
            return MessageTemplate.Evaluate(template, ticketId, culture, extra);
        }

        /// <summary>
        /// Refreshes the ticket's full-text column from its subject, notice and acts.
        /// </summary>
        public static void UpdateFts(int ticketId)
        {
            using (ScopeInfo scope = ConnectionScope.Get())
            {
                var parts = scope.Connection.Query<string>(@"
SELECT sHdTicket FROM tHdTicket WHERE iHdTicketId = @ticketId
UNION ALL SELECT mHdTicketNotice FROM tHdTicket WHERE iHdTicketId = @ticketId
UNION ALL SELECT sAct FROM tAct WHERE liActHdTicketId = @ticketId AND dActRemoved IS NULL",
                    new { ticketId }, scope.Transaction);
                scope.Connection.Execute("UPDATE tHdTicket SET FullTextSearch = @text WHERE iHdTicketId = @ticketId",
                    new { ticketId, text = string.Join(" ", parts.Where(p => !string.IsNullOrEmpty(p))) }, scope.Transaction);
            }
        }

        /// <summary>
        /// The page where the requester rates the solved ticket: the section's own feedback
        /// address when it has one, else the web app's feedback page.
        /// </summary>
        public static string GetFeedbackUrl(int ticketId)
        {
            using (ScopeInfo scope = ConnectionScope.Get())
            {
                string custom = scope.Connection.QueryFirstOrDefault<string>(@"
SELECT S.CustomFeedbackUrl FROM tHdTicket T JOIN tHdSection S ON S.iHdSectionId = T.liHdTicketHdSectionId
WHERE T.iHdTicketId = @ticketId", new { ticketId }, scope.Transaction);
                if (!string.IsNullOrEmpty(custom))
                    return custom.Replace("{TicketId}", ticketId.ToString());
                string root = (Mimerex.API.Common.DbProperty.WebAppUrl ?? string.Empty).TrimEnd('/');
                return root + "/Feedback/Index/" + ticketId;
            }
        }

        private static int CurrentPersonIdOr(int fallback)
        {
            try
            {
                return Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.PersonPrincipal.CurrentPersonId;
            }
            catch (Exception)
            {
                return fallback;
            }
        }

        private static void WriteChangeAct(ScopeInfo scope, int ticketId, int authorId, IHtmlTextModel message, CostModel cost, int? toPersonId)
        {
            Act.Insert(scope, ticketId, null, message?.Html, authorId, toPersonId, (int)ActKind.SystemEvent,
                new ActCreateSettings { Cost = cost, IgnoreRights = true });
        }
    }
}
