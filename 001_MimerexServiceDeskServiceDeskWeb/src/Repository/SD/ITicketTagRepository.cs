/*
 * Declares applying a nullable tag type id to several tickets on behalf of a person, and listing
 * the tag types for a tPerson.
 */
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using System.Collections.Generic;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Repository.SD
{
    public interface ITicketTagRepository
    {
        void SetTag(int personId, int? ticketTagTypeId, IEnumerable<int> ticketIds);

        IEnumerable<TicketTagType> GetTicketTagTypes(tPerson person);
    }
}
