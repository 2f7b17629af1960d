/*
 * Manages the people subscribed to one ticket. The constructor loads the ticket's display name and
 * its current subscribers. UpdateSubscribers compares a new comma-separated list of person ids
 * with that loaded list, then inserts or deletes Subscriber rows for the difference. People are
 * matched by iPersonId through tPersonComparer.
 */
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using Dapper;
using Dapper.Contrib.Extensions;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models
{
    public class SubscribersModel
    {
        public int TicketId { get; set; }

        public string FullTicketName { get; set; }

        public List<tPerson> Subscribers;

        public List<int> SubscriberIds;

        public SubscribersModel(int ticketId)
        {
            TicketId = ticketId;
            tHdTicket ticket = tHdTicket.Get(ticketId);
            // Combines the ticket name and message tag, e.g. "Printer down (ABC)".
            FullTicketName = ticket.sHdTicket + " (" + ticket.sHdTicketMessageTag + ")";

            using (var cs = ConnectionScope.Get())
            {
                // Subscribers are read in person-name order; the same scope supplies the
                // connection and transaction.
                Subscribers = cs.Connection.Query<tPerson>($"select P.* from Subscriber left join tPerson P on PersonId = iPersonId where TicketId = @id order by P.sPerson", new
                {
                    id = ticketId
                }, cs.Transaction).ToList();
            }
        }

        public void UpdateSubscribers(string newPersonIds)
        {
            using (var cs = ConnectionScope.Get())
            {
                List<tPerson> people = new List<tPerson>();
                // A null or empty string leaves people empty, which removes every current
                // subscriber. int.Parse throws on any entry that is not an integer, before
                // anything is written.
                if (!string.IsNullOrEmpty(newPersonIds))
                {
                    var ids = newPersonIds.Split(',').Select(id => int.Parse(id));
                    people = cs.Connection.Query<tPerson>("select P.* from tPerson P where iPersonId in @ids", new
                    {
                        ids = ids
                    }, cs.Transaction).ToList();
                }

                // Except matches people by iPersonId and drops duplicates. For example, current
                // {1,2} and new "2,3,3" give one insert for 3 and one removal for 1.
                List<tPerson> peopleAdd = people.Except(Subscribers, new tPersonComparer()).ToList();
                List<tPerson> peopleRemove = Subscribers.Except(people, new tPersonComparer()).ToList();

                foreach (tPerson person in peopleAdd)
                {
                    // Each new row records the UTC time and the current person as the one who
                    // subscribed.
                    var newSubscriber = new Subscriber
                    {
                        PersonId = person.iPersonId,
                        SinceDate = DateTime.UtcNow,
                        TicketId = TicketId,
                        SubscribedByPerson = PersonPrincipal.CurrentPersonId
                    };

                    cs.Connection.Insert(newSubscriber);
                }

                // The Subscribers field is not changed here, so after this call it still holds the
                // list loaded by the constructor.
                var removedIds = peopleRemove.Select(p => p.iPersonId).ToList();

                if (removedIds.Count > 0)
                {
                    // All removals go in one delete, with Dapper expanding the id list in "in
                    // @PersonIds".
                    var subscriberCommand = "delete from Subscriber where TicketId=@TicketId and PersonId in @PersonIds";
                    cs.Connection.Execute(subscriberCommand, new
                    {
                        TicketId = TicketId,
                        PersonIds = removedIds
                    });
                }
            }
        }
    }

    /// <summary>
    /// Equality and hash both use only iPersonId, so two tPerson objects with the same id match
    /// even if their other fields differ.
    /// </summary>
    class tPersonComparer : IEqualityComparer<tPerson>
    {
        public bool Equals(tPerson x, tPerson y)
        {
            return x.iPersonId == y.iPersonId;
        }

        public int GetHashCode(tPerson obj)
        {
            return obj.iPersonId.GetHashCode();
        }
    }
}
