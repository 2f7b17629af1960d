using System;
using Dapper;
using Dapper.Contrib.Extensions;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database
{
    /// <summary>
    /// One approval of a ticket, by a schema or by named persons; its steps are
    /// tHdTicketApprovalItem rows. The ticket's ApprovalId points to the one that runs.
    /// </summary>
    [Table("dbo.tHdTicketApproval")]
    public class tHdTicketApproval
    {
        [Key]
        public virtual int iHdTicketApprovalId { get; set; }
        public virtual int liHdTicketApprovalHdTicketId { get; set; }
        public virtual int? liHdTicketApprovalApprovalSchemaId { get; set; }
        public virtual DateTime? dHdTicketApproval { get; set; }
        public virtual int? liHdTicketApprovalPersonId { get; set; }
        public virtual string mHdTicketApprovalNotice { get; set; }
        public virtual double? ExpirationHours { get; set; }
        public virtual DateTime? dHdTicketApprovalFinished { get; set; }
        public virtual int? liHdTicketApprovalResultId { get; set; }

        /// <summary>
        /// The waiting item of the ticket's running approval that the person may decide (as its
        /// approver), or null.
        /// </summary>
        public static int? GetApprovalItemToApprove(int ticketId, int personId)
        {
            using (ScopeInfo scope = ConnectionScope.Get())
            {
                return scope.Connection.QueryFirstOrDefault<int?>(@"
SELECT TOP 1 AI.iHdTicketApprovalItemId
FROM tHdTicketApprovalItem AI
    JOIN tHdTicket T ON T.ApprovalId = AI.liHdTicketApprovalItemHdTicketApprovalId
WHERE T.iHdTicketId = @ticketId AND AI.liHdTicketApprovalItemPersonId = @personId
    AND AI.liHdTicketApprovalItemHdTicketApprovalItemResultId = @waiting
ORDER BY AI.iHdTicketApprovalItemId",
                    new { ticketId, personId, waiting = (int)tHdTicketApprovalItem.ApprovalResult.Waiting }, scope.Transaction);
            }
        }
    }
}
