/*
 * Applies a tag type, possibly null, for a person to several tickets by passing every argument
 * unchanged to a ticket tag repository it creates itself.
 */
using System.Collections.Generic;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Repository.SD;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Repository.SD.Implementation;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Service.SD.Implementation
{
    public class TicketsService : ITicketsService
    {
        public ITicketTagRepository ticketTagRepository = new TicketTagRepository();

        public void SetTag(int personId, int? ticketTagTypeId, IEnumerable<int> ticketIds)
        {
            ticketTagRepository.SetTag(personId, ticketTagTypeId, ticketIds);
        }
    }
}
