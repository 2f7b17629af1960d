/*
 * Maps dbo.TicketAlertSeverityLoc: the TicketAlertSeverity text for one LocaleId and
 * TicketAlertSeverityId pair; the class marks no key.
 */
using System;
using Dapper.Contrib.Extensions;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database
{
    [Table("dbo.TicketAlertSeverityLoc")]
    public class TicketAlertSeverityLoc
    {
        public virtual Int32 LocaleId { get; set; }
        public virtual String TicketAlertSeverity { get; set; }
        public virtual Int32 TicketAlertSeverityId { get; set; }
    }
}
