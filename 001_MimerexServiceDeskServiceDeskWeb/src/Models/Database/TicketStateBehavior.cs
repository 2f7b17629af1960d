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

        /// <summary>
        /// Ids of the TicketStateBehavior rows. A process has one state each of New, AssignedTo
        /// (the first state after a solver is assigned) and Resolved; Open states are the
        /// ordinary ones; the Closed state is shared by all processes (no TicketTypeId). Several
        /// names that callers use stand for the same row.
        /// </summary>
        public enum BehaviorId
        {
            New = 1,
            Create = New,
            Created = New,
            Creation = New,
            Unassigned = New,
            AssignedTo = 2,
            Resolved = 3,
            Resolve = Resolved,
            Relay = 4,
            WaitingForApproval = 5,
            NextTicket = 6,
            Open = 10,
            BaseOpenState = Open,
            Worked = Open,
            Closed = 11,
            Close = Closed
        }

        public const BehaviorId Closed = BehaviorId.Closed;
    }
}
