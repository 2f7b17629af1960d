/*
 * Maps dbo.TicketTag rows, each tying a ticket, a person and a tag type together by their ids.
 */
using System.Web;
using Dapper.Contrib.Extensions;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database
{
    [Table("dbo.TicketTag")]
    public class TicketTag
    {
        [Key]
        public virtual int id { get; set; }
        public virtual int PersonId { get; set; }
        public virtual int TicketId { get; set; }
        public virtual int TicketTagTypeId { get; set; }
    }
}
