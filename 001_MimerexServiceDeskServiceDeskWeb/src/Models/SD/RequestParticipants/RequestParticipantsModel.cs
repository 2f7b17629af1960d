/*
 * Loads a ticket's display name and its current participants when constructed, then reconciles
 * that list against a comma-separated set of person ids submitted later. The constructor reads the
 * ticket row and fills RequestParticipants through AutoMapper. UpdateRequestParticipants compares
 * the submitted ids with those loaded participants and sends only the differences to
 * TicketParticipant.Add and TicketParticipant.Remove. The old ids come from the list captured at
 * construction, so the update diffs against that snapshot rather than rereading the store.
 */
using Mimerex.API.SD;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using AutoMapper;
using System.Collections.Generic;
using System.Linq;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.SD.RequestParticipants
{
    public class RequestParticipantsModel
    {
        public int TicketId { get; set; }
        public string FullTicketName { get; set; }
        public List<int> RequestParticipantIds;
        public IEnumerable<RequestParticipantsCollectionViewModel> RequestParticipants;

        public RequestParticipantsModel(int ticketId)
        {
            this.TicketId = ticketId;
            var ticketData = Database.tHdTicket.Get(ticketId);
            // Shows the ticket name followed by its message tag in parentheses.
            this.FullTicketName = $"{ticketData.sHdTicket} ({ticketData.sHdTicketMessageTag})";
            GetRequestParticipants();
        }

        private void GetRequestParticipants()
        {
            IMapper mapper = AutoMapperConfig.Configuration.CreateMapper();
            var requestParticipants = TicketParticipant.Get(TicketId, false);
            this.RequestParticipants =
                mapper.Map<List<RequestParticipantsCollectionViewModel>>(requestParticipants);
        }

        public void UpdateRequestParticipants(string requestParticipantIds)
        {
            IEnumerable<int> newRequestParticipantIds = Enumerable.Empty<int>();
            if (!string.IsNullOrEmpty(requestParticipantIds))
            {
                // int.Parse throws on any non-numeric segment, including the empty one left by a
                // trailing comma such as "1,2,". The query is deferred, so that exception surfaces
                // later, when Except or Any enumerates it.
                newRequestParticipantIds = requestParticipantIds.Split(',').Select(id => int.Parse(id));
            }

            IEnumerable<int> oldRequestParticipantIds = RequestParticipants.Select(p => p.iPersonId);

            // Except is a set difference that also drops duplicates. For example, loaded {1,2} and
            // submitted "2,3,3" give add {3} and remove {1}.
            IEnumerable<int> addRequestParticipantIds = newRequestParticipantIds.Except(oldRequestParticipantIds);
            IEnumerable<int> removeRequestParticipantIds = oldRequestParticipantIds.Except(newRequestParticipantIds);

            // These queries are deferred, so each one is evaluated again by Any and once more
            // inside Add or Remove. The guards skip the calls entirely when nothing changed.
            if (addRequestParticipantIds.Any())
            {
                TicketParticipant.Add(TicketId, addRequestParticipantIds);
            }

            if (removeRequestParticipantIds.Any())
            {
                TicketParticipant.Remove(TicketId, removeRequestParticipantIds);
            }
        }
    }

    public class RequestParticipantsCollectionViewModel
    {
        public string sPerson { get; set; }
        public int iPersonId { get; set; }
    }
}
