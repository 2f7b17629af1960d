/*
 * Maps dbo.TicketTypeColumn rows linking a ticket type to a tColumn; TicketType's queries join on
 * ColumnId = iColumnId.
 */
using System.Web;
using Dapper.Contrib.Extensions;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database
{
    [Table("dbo.TicketTypeColumn")]
    public class TicketTypeColumn
    {
        public virtual int ColumnId { get; set; }
        [Key]
        public virtual int id { get; set; }
        public virtual int TicketTypeId { get; set; }
    }
}
