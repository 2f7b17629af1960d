/*
 * Maps dbo.tHdTicketApprovalItemResult rows, each pairing an iHdTicketApprovalItemResultId number
 * with its sHdTicketApprovalItemResult text.
 */
using System;
using Dapper.Contrib.Extensions;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database
{
    [Table("dbo.tHdTicketApprovalItemResult")]
    public class tHdTicketApprovalItemResult
    {
        public virtual Int32 iHdTicketApprovalItemResultId { get; set; }
        public virtual String sHdTicketApprovalItemResult { get; set; }
    }
}
