/*
 * Holds the custom subject and body text for four user notifications: ticket created, deadline
 * changed, resolved, and solver open. It has no behaviour of its own.
 */
namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models
{
    public class SectionNotificationModel
    {
        public string NotifyUserOnHdTicketCreatedCustomSubject { get; set; }
        public string NotifyUserOnHdTicketCreatedCustomText { get; set; }

        public string NotifyUserOnHdTicketDeadlineChangedCustomSubject { get; set; }
        public string NotifyUserOnHdTicketDeadlineChangedCustomText { get; set; }

        public string NotifyUserOnHdTicketResolvedCustomSubject { get; set; }
        public string NotifyUserOnHdTicketResolvedCustomText { get; set; }

        public string NotifyUserOnHdTicketSolverOpenCustomSubject { get; set; }
        public string NotifyUserOnHdTicketSolverOpenCustomText { get; set; }
    }
}
