using System.Collections.Generic;
using System.Linq;
using Dapper;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;
using tPerson = Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database.tPerson;

namespace Mimerex.API.SD
{
    /// <summary>
    /// Request participants: persons besides the requester who follow a ticket from the
    /// requester's side (TicketRequestParticipant).
    /// </summary>
    public static class TicketParticipant
    {
        /// <summary>The ticket's participants (hidden persons only with showHiddenPersons), by name.</summary>
        public static IEnumerable<tPerson> Get(int ticketId, bool showHiddenPersons)
        {
            using (ScopeInfo scope = ConnectionScope.Get())
            {
                return scope.Connection.Query<tPerson>(@"
SELECT P.* FROM TicketRequestParticipant TRP
    JOIN tPerson P ON P.iPersonId = TRP.PersonId
WHERE TRP.TicketId = @ticketId AND P.dPersonRemoved IS NULL AND (@showHidden = 1 OR P.bHidden = 0)
ORDER BY P.sPerson", new { ticketId, showHidden = showHiddenPersons ? 1 : 0 }, scope.Transaction).ToList();
            }
        }

        /// <summary>Makes the persons participants of the ticket (those that are already stay once).</summary>
        public static void Add(int ticketId, IEnumerable<int> personIds)
        {
            using (ScopeInfo scope = ConnectionScope.Get())
            {
                var current = scope.Connection.Query<int>("SELECT PersonId FROM TicketRequestParticipant WHERE TicketId = @ticketId",
                    new { ticketId }, scope.Transaction).ToList();
                foreach (int personId in (personIds ?? Enumerable.Empty<int>()).Distinct().Where(p => !current.Contains(p)))
                {
                    scope.Connection.Execute("INSERT INTO TicketRequestParticipant (TicketId, PersonId) VALUES (@ticketId, @personId)",
                        new { ticketId, personId }, scope.Transaction);
                    Ticket.NewTicketChange(ticketId, Author(personId), "TicketRequestParticipant", "PersonId", null, personId);
                }
            }
        }

        /// <summary>The persons stop being participants of the ticket.</summary>
        public static void Remove(int ticketId, IEnumerable<int> personIds)
        {
            using (ScopeInfo scope = ConnectionScope.Get())
            {
                foreach (int personId in (personIds ?? Enumerable.Empty<int>()).Distinct())
                {
                    int removed = scope.Connection.Execute("DELETE FROM TicketRequestParticipant WHERE TicketId = @ticketId AND PersonId = @personId",
                        new { ticketId, personId }, scope.Transaction);
                    if (removed > 0)
                        Ticket.NewTicketChange(ticketId, Author(personId), "TicketRequestParticipant", "PersonId", personId, null);
                }
            }
        }

        /// <summary>The person making the change: the signed-in one, else the participant.</summary>
        private static int Author(int fallback)
        {
            try
            {
                return ServiceDesk.ServiceDeskWebApp.Infrastructure.PersonPrincipal.CurrentPersonId;
            }
            catch (System.Exception)
            {
                return fallback;
            }
        }
    }
}
