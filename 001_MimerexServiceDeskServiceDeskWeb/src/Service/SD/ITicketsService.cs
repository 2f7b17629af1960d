/*
 * Declares setting one tag type on a batch of tickets for a person.
 */
using System.Collections.Generic;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Service.SD
{
    public interface ITicketsService
    {
        /// <summary>
        /// Sets ticket tag
        /// </summary>
        void SetTag(int personId, int? ticketTagTypeId, IEnumerable<int> ticketIds);
    }
}
