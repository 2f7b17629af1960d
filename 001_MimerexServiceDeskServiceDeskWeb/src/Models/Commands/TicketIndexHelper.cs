/*
 * Holds ticket-list command state: a ticket id, a selection count and flags for relation, detail
 * and object contexts. Each constructor sets only the values it takes and leaves the rest at their
 * defaults.
 */
namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Commands
{
    public class TicketIndexHelper
    {
        public TicketIndexHelper() { }

        public TicketIndexHelper(bool isInDetail)
        {
            IsInDetail = isInDetail;
            SelectedCount = 0;
        }

        public TicketIndexHelper(int ticketId, int selectedCount, bool isInObjects)
        {
            TicketId = ticketId;
            SelectedCount = selectedCount;
            IsInObjects = isInObjects;
        }

        public int TicketId { get; set; }
        public int SelectedCount { get; set; }
        public bool IsRelationTicket { get; set; }
        public bool IsInDetail { get; set; }
        public bool IsInObjects { get; set; }
    }
}
