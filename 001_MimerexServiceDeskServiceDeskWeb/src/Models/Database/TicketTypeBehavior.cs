/*
 * Maps dbo.TicketTypeBehavior rows, each pairing an id with a behavior name.
 */
using System.Web;
using Dapper.Contrib.Extensions;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database
{
    [Table("dbo.TicketTypeBehavior")]
    public class TicketTypeBehavior
    {
        public virtual int id { get; set; }
        public virtual string _TicketTypeBehavior { get; set; }
    }
}
