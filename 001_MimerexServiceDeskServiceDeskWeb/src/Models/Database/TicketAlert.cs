/*
 * Maps one dbo.TicketAlert row for Dapper.Contrib; id is the key, and the three Id columns tie the
 * alert to its ticket, type and severity.
 */
using System;
using Dapper.Contrib.Extensions;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database
{
    [Table("dbo.TicketAlert")]
    public class TicketAlert
    {
        [Key]
        public virtual Int32 id { get; set; }
        public virtual Double? Param1 { get; set; }
        public virtual DateTime Raised { get; set; }
        public virtual Int32 SeverityId { get; set; }
        public virtual Int32 TicketAlertTypeId { get; set; }
        public virtual Int32 TicketId { get; set; }
    }
}
