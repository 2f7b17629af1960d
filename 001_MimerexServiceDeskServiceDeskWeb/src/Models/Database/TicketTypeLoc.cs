/*
 * Maps dbo.TicketTypeLoc rows holding a ticket type's name (TicketType) and description
 * (TicketTypeDesc) for the locale given by LocaleId.
 */
using System.Web;
using Dapper.Contrib.Extensions;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database
{
    [Table("dbo.TicketTypeLoc")]
    public class TicketTypeLoc
    {
        public virtual int LocaleId { get; set; }
        public virtual int TicketTypeId { get; set; }
        public virtual string TicketType { get; set; }
        public virtual string TicketTypeDesc { get; set; }
    }
}
