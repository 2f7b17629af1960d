/*
 * Ticket list model that always uses a diary grid and keeps the ticket id, storing 0 when no id is
 * given.
 */
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Diary;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models
{
    public class DiaryModel : TicketListModel
    {
        public DiaryModel(): base()
        {
            TicketId = 0;
            Grid = new DiaryGrid();
        }

        public DiaryModel(int? ticketId): base()
        {
            TicketId = ticketId != null ? ticketId.Value : 0;
            Grid = new DiaryGrid();
        }
    }
}
