/*
 * Maps rows of dbo.TicketStateLoc for Dapper.Contrib, holding one ticket state's texts for the
 * locale in LocaleId: its name, description, solver instructions and message templates for
 * approver and requester.
 */
using System.Web;
using Dapper.Contrib.Extensions;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database
{
    [Table("dbo.TicketStateLoc")]
    public class TicketStateLoc
    {
        public virtual int TicketStateId { get; set; }
        public virtual int LocaleId { get; set; }
        public virtual string CustomMessageForApproverTemplate { get; set; }
        public virtual string CustomNotificationForRequesterTemplate { get; set; }
        public virtual string Description { get; set; }
        public virtual string SolverInstructions { get; set; }
        public virtual string TicketState { get; set; }
    }
}
