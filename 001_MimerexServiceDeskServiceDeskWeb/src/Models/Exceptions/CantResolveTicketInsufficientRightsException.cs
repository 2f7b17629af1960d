using System;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Exceptions
{
    /// <summary>
    /// The person may not resolve the ticket (TicketId).
    /// </summary>
    public class CantResolveTicketInsufficientRightsException : Exception
    {
        public int TicketId { get; set; }

        public CantResolveTicketInsufficientRightsException(int ticketId)
        {
            TicketId = ticketId;
        }
    }
}
