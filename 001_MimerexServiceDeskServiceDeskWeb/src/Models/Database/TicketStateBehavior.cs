using System.Web;
using Dapper.Contrib.Extensions;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database
{
    /// <summary>
    /// No [Key]; Dapper.Contrib takes the property named id as key.
    /// </summary>
    [Table("dbo.TicketStateBehavior")]
    public class TicketStateBehavior
    {
        public virtual int id { get; set; }
        /// <summary>
        /// Underscore needed: a member cannot share its enclosing class's name.
        /// </summary>
        public virtual string _TicketStateBehavior { get; set; }
    }
}
