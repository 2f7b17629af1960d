using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Dapper;
using Mimerex.API.SD.Model;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using IHtmlTextModel = Mimerex.API.Common.Model.IHtmlTextModel;

namespace Mimerex.API.SD
{
    /// <summary>
    /// Ticket approvals: a tHdTicketApproval row per approval, a tHdTicketApprovalItem row per
    /// approver; the ticket's ApprovalId points to the approval that runs. An approval by schema
    /// goes through the schema's steps in order (each step's approvers get an item; the first
    /// decision decides the step); an approval by persons (EnterByPerson, AddApprovers) is
    /// approved when all its approvers have approved. A rejection ends the approval at once. At
    /// the end the ticket moves to the state its current state names for the result.
    /// </summary>
    public static class Approval
    {
        /// <summary>tHdTicketApprovalItemResult ids.</summary>
        internal const int ResultWaiting = 1;
        internal const int ResultApproved = 2;
        internal const int ResultRejected = 3;
        internal const int ResultCancelled = 4;

        private class RunningApproval
        {
            public int iHdTicketApprovalId { get; set; }
            public int? liHdTicketApprovalApprovalSchemaId { get; set; }
            public int liHdTicketUserPersonId { get; set; }
        }

        /// <summary>
        /// Items of the ticket's running approval.
        /// </summary>
        public static IEnumerable<tHdTicketApprovalItem> GetCurrentApprovalItems(int ticketId)
        {
            using (ScopeInfo scope = ConnectionScope.Get())
            {
                return scope.Connection.Query<tHdTicketApprovalItem>(@"
SELECT AI.* FROM tHdTicketApprovalItem AI
    JOIN tHdTicket T ON T.ApprovalId = AI.liHdTicketApprovalItemHdTicketApprovalId
WHERE T.iHdTicketId = @ticketId", new { ticketId }, scope.Transaction).ToList();
            }
        }

        private static RunningApproval Running(ScopeInfo scope, int ticketId)
        {
            return scope.Connection.QueryFirstOrDefault<RunningApproval>(@"
SELECT A.iHdTicketApprovalId, A.liHdTicketApprovalApprovalSchemaId, T.liHdTicketUserPersonId
FROM tHdTicket T JOIN tHdTicketApproval A ON A.iHdTicketApprovalId = T.ApprovalId
WHERE T.iHdTicketId = @ticketId", new { ticketId }, scope.Transaction);
        }

        /// <summary>
        /// Cancels the ticket's running approval: its waiting items are cancelled, the ticket no
        /// longer has a running approval and moves to the state its state names for a cancelled
        /// approval.
        /// </summary>
        public static void Cancel(int ticketId)
        {
            using (ScopeInfo scope = ConnectionScope.Get())
            {
                scope.Connection.Execute(@"
UPDATE tHdTicketApprovalItem SET liHdTicketApprovalItemHdTicketApprovalItemResultId = @cancelled, dHdTicketApprovalItem = GETUTCDATE()
WHERE liHdTicketApprovalItemHdTicketApprovalItemResultId = @waiting
    AND liHdTicketApprovalItemHdTicketApprovalId = (SELECT ApprovalId FROM tHdTicket WHERE iHdTicketId = @ticketId)",
                    new { ticketId, cancelled = ResultCancelled, waiting = ResultWaiting }, scope.Transaction);
                Finish(scope, ticketId, ResultCancelled, null);
            }
        }

        /// <summary>
        /// Cancels only the given waiting items of an ad hoc approval; when none is left waiting
        /// the approval ends.
        /// </summary>
        public static void CancelItems(int ticketId, IEnumerable<int> approvalItemIds)
        {
            using (ScopeInfo scope = ConnectionScope.Get())
            {
                foreach (int itemId in approvalItemIds ?? Enumerable.Empty<int>())
                    scope.Connection.Execute(@"
UPDATE tHdTicketApprovalItem SET liHdTicketApprovalItemHdTicketApprovalItemResultId = @cancelled, dHdTicketApprovalItem = GETUTCDATE()
WHERE iHdTicketApprovalItemId = @itemId AND liHdTicketApprovalItemHdTicketApprovalItemResultId = @waiting
    AND liHdTicketApprovalItemHdTicketApprovalId = (SELECT ApprovalId FROM tHdTicket WHERE iHdTicketId = @ticketId)",
                        new { ticketId, itemId, cancelled = ResultCancelled, waiting = ResultWaiting }, scope.Transaction);

                int waitingLeft = scope.Connection.ExecuteScalar<int>(@"
SELECT COUNT(*) FROM tHdTicketApprovalItem AI JOIN tHdTicket T ON T.ApprovalId = AI.liHdTicketApprovalItemHdTicketApprovalId
WHERE T.iHdTicketId = @ticketId AND AI.liHdTicketApprovalItemHdTicketApprovalItemResultId = @waiting",
                    new { ticketId, waiting = ResultWaiting }, scope.Transaction);
                if (waitingLeft == 0)
                    scope.Connection.Execute("UPDATE tHdTicket SET ApprovalId = NULL WHERE iHdTicketId = @ticketId", new { ticketId }, scope.Transaction);
            }
        }

        private static int NewApproval(ScopeInfo scope, int ticketId, int? schemaId, int createPersonId, IHtmlTextModel notice, double? expirationHours)
        {
            if (Running(scope, ticketId) != null)
                throw new Exceptions.ApprovalInProgressException(ServiceDesk.ServiceDeskWebApp.Resources.Localization.ApprovingIsInProgress);
            int approvalId = scope.Connection.ExecuteScalar<int>(@"
INSERT INTO tHdTicketApproval (liHdTicketApprovalHdTicketId, liHdTicketApprovalApprovalSchemaId, dHdTicketApproval, liHdTicketApprovalPersonId, mHdTicketApprovalNotice, ExpirationHours, TicketStateId)
VALUES (@ticketId, @schemaId, GETUTCDATE(), @createPersonId, @notice, @expirationHours, (SELECT TicketStateId FROM tHdTicket WHERE iHdTicketId = @ticketId));
SELECT CAST(SCOPE_IDENTITY() AS INT)",
                new { ticketId, schemaId, createPersonId, notice = notice?.Html, expirationHours }, scope.Transaction);
            scope.Connection.Execute("UPDATE tHdTicket SET ApprovalId = @approvalId, LastActionDate = GETUTCDATE() WHERE iHdTicketId = @ticketId",
                new { approvalId, ticketId }, scope.Transaction);
            return approvalId;
        }

        /// <summary>
        /// Adds an item to the approval; a waiting approver's item gets its message for the approver, an act of the
        /// ticket to the approver from who started the approval (MessageForApproverActId, the approvals tab's link).
        /// </summary>
        private static void AddItem(ScopeInfo scope, int approvalId, int? personId, int? schemaItemId, double? expirationHours, int result = ResultWaiting, string notesHtml = null)
        {
            int itemId = scope.Connection.ExecuteScalar<int>(@"
INSERT INTO tHdTicketApprovalItem (liHdTicketApprovalItemHdTicketApprovalId, liHdTicketApprovalItemPersonId, liHdTicketApprovalItemHdTicketApprovalItemResultId,
    liHdTicketApprovalItemApprovalSchemaItemId, Started, dHdTicketApprovalItem, dExpiration, mHdTicketApprovalItemNotes, ApprovalItemNotesHtml)
VALUES (@approvalId, @personId, @result, @schemaItemId, GETUTCDATE(), @decided, @expiration, @notes, @notesHtml);
SELECT CAST(SCOPE_IDENTITY() AS INT)",
                new
                {
                    approvalId,
                    personId,
                    result,
                    schemaItemId,
                    decided = result == ResultWaiting ? (DateTime?)null : DateTime.UtcNow,
                    expiration = expirationHours > 0 ? DateTime.UtcNow.AddHours(expirationHours.Value) : (DateTime?)null,
                    notes = PlainText(notesHtml),
                    notesHtml
                }, scope.Transaction);
            if (result != ResultWaiting || personId == null)
                return;
            var approval = scope.Connection.QuerySingle<(int TicketId, int AuthorId)>(
                "SELECT liHdTicketApprovalHdTicketId, liHdTicketApprovalPersonId FROM tHdTicketApproval WHERE iHdTicketApprovalId = @approvalId",
                new { approvalId }, scope.Transaction);
            string message = Mimerex.Hd.Approval.GetActualMessageForApproverForApprovalStep(scope.LegacyConnection, scope.LegacyTransaction, itemId, personId.Value, false, false);
            int actId = Act.Insert(scope, approval.TicketId, ServiceDesk.ServiceDeskWebApp.Resources.Localization.MessageForApprover, message,
                approval.AuthorId, personId, (int)tActKind.ActKind.Notification, new ActCreateSettings { IgnoreRights = true });
            scope.Connection.Execute("UPDATE tHdTicketApprovalItem SET MessageForApproverActId = @actId WHERE iHdTicketApprovalItemId = @itemId",
                new { actId, itemId }, scope.Transaction);
        }

        private static string PlainText(string html)
        {
            if (html == null)
                return null;
            return System.Net.WebUtility.HtmlDecode(Regex.Replace(Regex.Replace(html, @"<br\s*/?>|</p>|</div>", "\n", RegexOptions.IgnoreCase), "<[^>]*>", string.Empty)).Trim();
        }

        /// <summary>
        /// Starts an approval of the ticket by one person; returns the new approval's id.
        /// </summary>
        public static int EnterByPerson(int ticketId, int personId, double expirationHours, int createPersonId, IHtmlTextModel notice)
        {
            using (ScopeInfo scope = ConnectionScope.Get())
            {
                int approvalId = NewApproval(scope, ticketId, null, createPersonId, notice, expirationHours);
                AddItem(scope, approvalId, personId, null, expirationHours);
                return approvalId;
            }
        }

        /// <summary>
        /// Adds approvers to the ticket's ad hoc approval (one by persons), starting one when none
        /// runs; persons that already wait as approvers are not added twice.
        /// </summary>
        public static int AddApprovers(int ticketId, IEnumerable<int> personIds, int createPersonId, IHtmlTextModel notice)
        {
            using (ScopeInfo scope = ConnectionScope.Get())
            {
                var running = Running(scope, ticketId);
                if (running != null && running.liHdTicketApprovalApprovalSchemaId != null)
                    throw new Exceptions.ApprovalInProgressException(ServiceDesk.ServiceDeskWebApp.Resources.Localization.ApprovingIsInProgress);
                int approvalId = running?.iHdTicketApprovalId ?? NewApproval(scope, ticketId, null, createPersonId, notice, null);
                var waiting = scope.Connection.Query<int>(@"
SELECT liHdTicketApprovalItemPersonId FROM tHdTicketApprovalItem
WHERE liHdTicketApprovalItemHdTicketApprovalId = @approvalId AND liHdTicketApprovalItemHdTicketApprovalItemResultId = @waiting AND liHdTicketApprovalItemPersonId IS NOT NULL",
                    new { approvalId, waiting = ResultWaiting }, scope.Transaction).ToList();
                foreach (int personId in (personIds ?? Enumerable.Empty<int>()).Distinct().Where(p => !waiting.Contains(p)))
                    AddItem(scope, approvalId, personId, null, null);
                return approvalId;
            }
        }

        /// <summary>
        /// Starts an approval of the ticket by the schema, at its first step or at nextStep (an
        /// item of the schema); returns the new approval's id.
        /// </summary>
        public static int EnterBySchema(int ticketId, int schemaId, int createPersonId, IHtmlTextModel notice, int? nextStep = null)
        {
            using (ScopeInfo scope = ConnectionScope.Get())
            {
                int approvalId = NewApproval(scope, ticketId, schemaId, createPersonId, notice, null);
                var step = nextStep != null
                    ? scope.Connection.QueryFirstOrDefault<tApprovalSchemaItem>(
                        "SELECT * FROM tApprovalSchemaItem WHERE iApprovalSchemaItemId = @nextStep AND liApprovalSchemaItemApprovalSchemaId = @schemaId",
                        new { nextStep, schemaId }, scope.Transaction)
                    : null;
                StartStep(scope, ticketId, approvalId, schemaId, step, step == null ? 0 : step.iApprovalSchemaItemOrder - 1, createPersonId);
                return approvalId;
            }
        }

        /// <summary>
        /// Gives the step's approvers their items; a step without approvers is passed, a step
        /// that the requester approves by being its approver (AutoApproveByRequester) is approved
        /// at once; after the last step the approval ends approved.
        /// </summary>
        private static void StartStep(ScopeInfo scope, int ticketId, int approvalId, int schemaId, tApprovalSchemaItem step, int afterOrder, int authorId)
        {
            int requesterId = scope.Connection.ExecuteScalar<int>("SELECT liHdTicketUserPersonId FROM tHdTicket WHERE iHdTicketId = @ticketId", new { ticketId }, scope.Transaction);
            while (true)
            {
                step = step ?? scope.Connection.QueryFirstOrDefault<tApprovalSchemaItem>(@"
SELECT TOP 1 * FROM tApprovalSchemaItem
WHERE liApprovalSchemaItemApprovalSchemaId = @schemaId AND iApprovalSchemaItemOrder > @afterOrder
ORDER BY iApprovalSchemaItemOrder", new { schemaId, afterOrder }, scope.Transaction);
                if (step == null)
                {
                    Finish(scope, ticketId, ResultApproved, authorId);
                    return;
                }

                var approvers = Approvers(scope, step, requesterId);
                if (!string.IsNullOrEmpty(step.sCustom) && step.liApprovalSchemaItemAuthorityRoleId == null)
                {
                    // A custom step is decided on its own page; its item has no approver.
                    AddItem(scope, approvalId, null, step.iApprovalSchemaItemId, step.nExpirationHours);
                    return;
                }
                if (approvers.Count > 0 && !(step.AutoApproveByRequester && approvers.Contains(requesterId)))
                {
                    foreach (int personId in approvers)
                        AddItem(scope, approvalId, personId, step.iApprovalSchemaItemId, step.nExpirationHours);
                    return;
                }
                if (approvers.Contains(requesterId))
                    AddItem(scope, approvalId, requesterId, step.iApprovalSchemaItemId, null, ResultApproved);
                afterOrder = step.iApprovalSchemaItemOrder;
                step = null;
            }
        }

        /// <summary>The persons who approve the step for the requester.</summary>
        private static List<int> Approvers(ScopeInfo scope, tApprovalSchemaItem step, int requesterId)
        {
            var approvers = new List<int>();
            Func<int, int?> managerOf = personId => scope.Connection.QueryFirstOrDefault<int?>(
                "SELECT TOP 1 ManagerPersonId FROM PersonManager WHERE EmployeePersonId = @personId", new { personId }, scope.Transaction);

            if (step.liApprovalSchemaItemAuthorityRoleId != null)
            {
                approvers.AddRange(scope.Connection.Query<int>(@"
SELECT DISTINCT RP.liRolePersonPersonId FROM tRolePerson RP JOIN tPerson P ON P.iPersonId = RP.liRolePersonPersonId
WHERE RP.liRolePersonRoleId = @roleId AND P.dPersonRemoved IS NULL",
                    new { roleId = step.liApprovalSchemaItemAuthorityRoleId }, scope.Transaction));
                if (step.OnlyRequesterOrHisManager)
                {
                    int? manager = managerOf(requesterId);
                    approvers = approvers.Where(p => p == requesterId || p == manager).ToList();
                }
            }
            if (step.AuthorityRequester)
                approvers.Add(requesterId);
            if (step.bApprovalSchemaItemAuthorityManagerOfUser && managerOf(requesterId) is int manager1)
                approvers.Add(manager1);
            if (step.bApprovalSchemaItemAuthorityRootManagerOfUser)
            {
                var seen = new HashSet<int> { requesterId };
                int? top = null, next = managerOf(requesterId);
                while (next != null && seen.Add(next.Value))
                {
                    top = next;
                    next = managerOf(next.Value);
                }
                if (top != null)
                    approvers.Add(top.Value);
            }
            return approvers.Distinct().ToList();
        }

        /// <summary>
        /// The approver approves the ticket's running approval (the system approves the waiting
        /// item without an approver when approverId is null). An approval by schema moves to
        /// nextApprovalSchemaItemId or the next step, or ends when finishApproval or after the last
        /// step; an approval by persons ends when nobody is left waiting.
        /// </summary>
        public static void Approve(int ticketId, IHtmlTextModel message, int? approverId, int? nextApprovalSchemaItemId, bool finishApproval)
        {
            using (ScopeInfo scope = ConnectionScope.Get())
            {
                var running = Running(scope, ticketId) ?? throw new ServiceDesk.ServiceDeskWebApp.Models.Exceptions.ValidationException(
                    "ApprovalId", ServiceDesk.ServiceDeskWebApp.Resources.Localization.InvalidValue);
                var item = Decide(scope, running.iHdTicketApprovalId, approverId, ResultApproved, message);

                if (running.liHdTicketApprovalApprovalSchemaId == null)
                {
                    bool anyWaiting = scope.Connection.ExecuteScalar<int>(@"
SELECT COUNT(*) FROM tHdTicketApprovalItem WHERE liHdTicketApprovalItemHdTicketApprovalId = @approvalId AND liHdTicketApprovalItemHdTicketApprovalItemResultId = @waiting",
                        new { approvalId = running.iHdTicketApprovalId, waiting = ResultWaiting }, scope.Transaction) > 0;
                    if (finishApproval || !anyWaiting)
                        Finish(scope, ticketId, ResultApproved, approverId);
                    return;
                }

                // The step is decided: the others of the step no longer wait.
                CancelWaiting(scope, running.iHdTicketApprovalId);
                if (finishApproval)
                {
                    Finish(scope, ticketId, ResultApproved, approverId);
                    return;
                }
                var step = scope.Connection.QueryFirstOrDefault<tApprovalSchemaItem>(
                    "SELECT * FROM tApprovalSchemaItem WHERE iApprovalSchemaItemId = @id", new { id = item.liHdTicketApprovalItemApprovalSchemaItemId }, scope.Transaction);
                var next = nextApprovalSchemaItemId != null
                    ? scope.Connection.QueryFirstOrDefault<tApprovalSchemaItem>("SELECT * FROM tApprovalSchemaItem WHERE iApprovalSchemaItemId = @id",
                        new { id = nextApprovalSchemaItemId }, scope.Transaction)
                    : null;
                StartStep(scope, ticketId, running.iHdTicketApprovalId, running.liHdTicketApprovalApprovalSchemaId.Value, next,
                    step?.iApprovalSchemaItemOrder ?? int.MaxValue, approverId ?? running.liHdTicketUserPersonId);
            }
        }

        /// <summary>The approver rejects: the approval ends rejected at once.</summary>
        public static void Reject(int ticketId, IHtmlTextModel message, int? approverId)
        {
            using (ScopeInfo scope = ConnectionScope.Get())
            {
                var running = Running(scope, ticketId) ?? throw new ServiceDesk.ServiceDeskWebApp.Models.Exceptions.ValidationException(
                    "ApprovalId", ServiceDesk.ServiceDeskWebApp.Resources.Localization.InvalidValue);
                Decide(scope, running.iHdTicketApprovalId, approverId ?? CurrentPersonOrNull(), ResultRejected, message);
                CancelWaiting(scope, running.iHdTicketApprovalId);
                Finish(scope, ticketId, ResultRejected, approverId);
            }
        }

        private static int? CurrentPersonOrNull()
        {
            try
            {
                return ServiceDesk.ServiceDeskWebApp.Infrastructure.PersonPrincipal.CurrentPersonId;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Records the decision on the approver's waiting item (the first waiting one when the
        /// approver has none, e.g. a custom step or the system); returns the item.
        /// </summary>
        private static tHdTicketApprovalItem Decide(ScopeInfo scope, int approvalId, int? approverId, int result, IHtmlTextModel message)
        {
            var item = scope.Connection.QueryFirstOrDefault<tHdTicketApprovalItem>(@"
SELECT TOP 1 * FROM tHdTicketApprovalItem
WHERE liHdTicketApprovalItemHdTicketApprovalId = @approvalId AND liHdTicketApprovalItemHdTicketApprovalItemResultId = @waiting
ORDER BY CASE WHEN liHdTicketApprovalItemPersonId = @approverId THEN 0 ELSE 1 END, iHdTicketApprovalItemId",
                new { approvalId, approverId, waiting = ResultWaiting }, scope.Transaction)
                ?? throw new ServiceDesk.ServiceDeskWebApp.Models.Exceptions.ValidationException("ApprovalId", ServiceDesk.ServiceDeskWebApp.Resources.Localization.InvalidValue);
            scope.Connection.Execute(@"
UPDATE tHdTicketApprovalItem SET liHdTicketApprovalItemHdTicketApprovalItemResultId = @result, dHdTicketApprovalItem = GETUTCDATE(),
    liHdTicketApprovalItemPersonId = ISNULL(liHdTicketApprovalItemPersonId, @approverId), mHdTicketApprovalItemNotes = @notes, ApprovalItemNotesHtml = @notesHtml
WHERE iHdTicketApprovalItemId = @itemId",
                new { itemId = item.iHdTicketApprovalItemId, result, approverId, notes = PlainText(message?.Html), notesHtml = message?.Html }, scope.Transaction);
            item.liHdTicketApprovalItemHdTicketApprovalItemResultId = result;
            return item;
        }

        private static void CancelWaiting(ScopeInfo scope, int approvalId)
        {
            scope.Connection.Execute(@"
UPDATE tHdTicketApprovalItem SET liHdTicketApprovalItemHdTicketApprovalItemResultId = @cancelled, dHdTicketApprovalItem = GETUTCDATE()
WHERE liHdTicketApprovalItemHdTicketApprovalId = @approvalId AND liHdTicketApprovalItemHdTicketApprovalItemResultId = @waiting",
                new { approvalId, cancelled = ResultCancelled, waiting = ResultWaiting }, scope.Transaction);
        }

        /// <summary>
        /// Ends the running approval with the result and moves the ticket to the state its
        /// current state names for that result (when it names one).
        /// </summary>
        private static void Finish(ScopeInfo scope, int ticketId, int result, int? authorId)
        {
            scope.Connection.Execute(@"
UPDATE tHdTicketApproval SET dHdTicketApprovalFinished = GETUTCDATE(), liHdTicketApprovalResultId = @result
WHERE iHdTicketApprovalId = (SELECT ApprovalId FROM tHdTicket WHERE iHdTicketId = @ticketId);
UPDATE tHdTicket SET ApprovalId = NULL, LastActionDate = GETUTCDATE() WHERE iHdTicketId = @ticketId",
                new { ticketId, result }, scope.Transaction);

            string column = result == ResultApproved ? "OnApprovalStateId" : result == ResultRejected ? "OnRejectedStateId" : "OnCanceledStateId";
            int? nextStateId = scope.Connection.QueryFirstOrDefault<int?>(
                "SELECT TS." + column + " FROM tHdTicket T JOIN TicketState TS ON TS.id = T.TicketStateId WHERE T.iHdTicketId = @ticketId",
                new { ticketId }, scope.Transaction);
            if (nextStateId != null)
                Ticket.ChangeState(ticketId, nextStateId.Value, authorId, new ChangeTicketStateSettingsModel { IgnoreApprovalCheck = true, IsAfterApproval = true });
        }
    }
}
