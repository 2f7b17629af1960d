/*
 * An HTTP 404 exception whose message is the localized TicketDoesntExistsText format filled with
 * the ticket id, which TicketId also keeps.
 */
using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;
using System.Web;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Exceptions
{
    public class TicketNotFoundException : HttpException
    {
        public int TicketId { get; set; }

        public TicketNotFoundException(int ticketId) : base(404, string.Format(Localization.TicketDoesntExistsText, ticketId))
        {
            TicketId = ticketId;
        }
    }
}
