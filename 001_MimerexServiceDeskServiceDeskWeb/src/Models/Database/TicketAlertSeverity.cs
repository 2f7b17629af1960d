/*
 * Maps dbo.TicketAlertSeverity as key id plus name, held in _TicketAlertSeverity since C# forbids
 * a member sharing its class's name.
 */
using System;
using Dapper.Contrib.Extensions;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database
{
    [Table("dbo.TicketAlertSeverity")]
    public class TicketAlertSeverity
    {
        [Key]
        public virtual Int32 id { get; set; }
        public virtual String _TicketAlertSeverity { get; set; }
    }
}
