/*
 * Maps dbo.TicketStateRelation rows for Dapper.Contrib; each row links a begin ticket state to an
 * end ticket state by id.
 */
using System.Web;
using Dapper.Contrib.Extensions;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database
{
    [Table("dbo.TicketStateRelation")]
    public class TicketStateRelation
    {
        [Key]
        public virtual int id { get; set; }
        public virtual int BeginTicketStateId { get; set; }
        public virtual int EndTicketStateId { get; set; }
    }
}
