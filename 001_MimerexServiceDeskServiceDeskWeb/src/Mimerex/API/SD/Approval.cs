using System.Collections.Generic;
using System.Linq;
using Dapper;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;

namespace Mimerex.API.SD
{
    /// <summary>
    /// Ticket approvals: a tHdTicketApproval row per approval, a tHdTicketApprovalItem row per
    /// approver; the ticket's ApprovalId points to the approval that runs.
    /// </summary>
    public static class Approval
    {
        /// <summary>tHdTicketApprovalItemResult ids.</summary>
        internal const int ResultWaiting = 1;
        internal const int ResultApproved = 2;
        internal const int ResultRejected = 3;
        internal const int ResultCancelled = 4;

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

        /// <summary>
        /// Cancels the ticket's running approval: its waiting items are cancelled and the ticket
        /// no longer has a running approval.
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
                scope.Connection.Execute("UPDATE tHdTicket SET ApprovalId = NULL WHERE iHdTicketId = @ticketId", new { ticketId }, scope.Transaction);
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

        /// <summary>
        /// Starts an approval of the ticket by one person; returns the new approval's id.
        /// </summary>
        public static int EnterByPerson(int ticketId, int personId, double expirationHours, int createPersonId, Mimerex.API.Common.Model.IHtmlTextModel notice)
        {
            using (ScopeInfo scope = ConnectionScope.Get())
            {
                int approvalId = scope.Connection.ExecuteScalar<int>(@"
INSERT INTO tHdTicketApproval (liHdTicketApprovalHdTicketId, liHdTicketApprovalApprovalSchemaId, dHdTicketApproval, liHdTicketApprovalPersonId, mHdTicketApprovalNotice, ExpirationHours)
VALUES (@ticketId, NULL, GETUTCDATE(), @createPersonId, @notice, @expirationHours);
SELECT CAST(SCOPE_IDENTITY() AS INT)",
                    new { ticketId, createPersonId, notice = notice?.Html, expirationHours }, scope.Transaction);
                scope.Connection.Execute(@"
INSERT INTO tHdTicketApprovalItem (liHdTicketApprovalItemHdTicketApprovalId, liHdTicketApprovalItemPersonId, liHdTicketApprovalItemHdTicketApprovalItemResultId)
VALUES (@approvalId, @personId, @waiting)", new { approvalId, personId, waiting = ResultWaiting }, scope.Transaction);
                scope.Connection.Execute("UPDATE tHdTicket SET ApprovalId = @approvalId WHERE iHdTicketId = @ticketId",
                    new { approvalId, ticketId }, scope.Transaction);
                return approvalId;
            }
        }
    }
}
