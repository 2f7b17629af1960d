/*
 * Maps dbo.TicketStateRequiredColumn rows pairing a ticket state id with a column id; TicketType's
 * required-column queries join this table to tColumn.
 */
using System.Web;
using Dapper.Contrib.Extensions;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database
{
    [Table("dbo.TicketStateRequiredColumn")]
    public class TicketStateRequiredColumn
    {
        [Key]
        public virtual int id { get; set; }
        public virtual int ColumnId { get; set; }
        public virtual int TicketStateId { get; set; }
    }
}
