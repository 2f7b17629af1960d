/*
 * Plain holder for one workflow ticket state's settings: its Order, its owning type, and its
 * approval, auto-close, notification and SLA-pause flags, plus whether it has related ticket
 * rules. It contains no logic.
 */
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Processes
{
    public class WorkflowState
    {
        public int Id { get; set; }
        public int Order { get; set; }
        public bool CloseAfterSolution { get; set; }
        public bool SendNotificationForRequester { get; set; }
        public bool IsApprovalState { get; set; }
        public string TicketState { get; set; }
        public int TicketTypeId { get; set; }
        public bool PauseSla { get; set; }

        public bool HasRelatedTicketRules { get; set; }

        public WorkflowState() { }
    }
}
