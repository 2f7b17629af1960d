using System;
using Dapper;
using Dapper.Contrib.Extensions;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database
{
    /// <summary>
    /// One approver's step of a ticket approval and its result (tHdTicketApprovalItemResult).
    /// </summary>
    [Table("dbo.tHdTicketApprovalItem")]
    public class tHdTicketApprovalItem
    {
        /// <summary>Ids of the tHdTicketApprovalItemResult rows.</summary>
        public enum ApprovalResult
        {
            /// <summary>No decision yet.</summary>
            NA = 1,
            Waiting = NA,
            Accepted = 2,
            Rejected = 3,
            Canceled = 4,
            Expired = 5
        }

        [Key]
        public virtual int iHdTicketApprovalItemId { get; set; }
        public virtual int liHdTicketApprovalItemHdTicketApprovalId { get; set; }
        public virtual int? liHdTicketApprovalItemPersonId { get; set; }
        public virtual int liHdTicketApprovalItemHdTicketApprovalItemResultId { get; set; }
        public virtual int? liHdTicketApprovalItemApprovalSchemaItemId { get; set; }
        public virtual DateTime? dHdTicketApprovalItem { get; set; }
        public virtual string mHdTicketApprovalItemNotes { get; set; }
        public virtual string ApprovalItemNotesHtml { get; set; }
        public virtual DateTime? dExpiration { get; set; }

        public static tHdTicketApprovalItem Get(int id)
        {
            using (ScopeInfo scope = ConnectionScope.Get())
            {
                return scope.Connection.Get<tHdTicketApprovalItem>(id, scope.Transaction);
            }
        }

        /// <summary>
        /// The schema step that the ticket's running approval waits on (the step of its first
        /// waiting item), or null when no approval by schema runs.
        /// </summary>
        public static tApprovalSchemaItem GetCurrentStep(int ticketId)
        {
            using (ScopeInfo scope = ConnectionScope.Get())
            {
                return scope.Connection.QueryFirstOrDefault<tApprovalSchemaItem>(@"
SELECT TOP 1 SI.*
FROM tHdTicketApprovalItem AI
    JOIN tHdTicket T ON T.ApprovalId = AI.liHdTicketApprovalItemHdTicketApprovalId
    JOIN tApprovalSchemaItem SI ON SI.iApprovalSchemaItemId = AI.liHdTicketApprovalItemApprovalSchemaItemId
WHERE T.iHdTicketId = @ticketId AND AI.liHdTicketApprovalItemHdTicketApprovalItemResultId = @waiting
ORDER BY SI.iApprovalSchemaItemOrder",
                    new { ticketId, waiting = (int)ApprovalResult.Waiting }, scope.Transaction);
            }
        }
    }
}
