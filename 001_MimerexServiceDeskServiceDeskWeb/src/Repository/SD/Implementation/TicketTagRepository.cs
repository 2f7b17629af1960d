/*
 * Reads the tag types translated into a person's locale and sets or clears one person's tag on a
 * batch of tickets. SetTag keeps one tag per person and ticket by matching on that pair, so tags
 * set by other people on the same tickets stay as they are.
 */
using Mimerex.Global;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using Dapper;
using System.Collections.Generic;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Repository.SD.Implementation
{
    public class TicketTagRepository : ITicketTagRepository
    {
        public IEnumerable<TicketTagType> GetTicketTagTypes(tPerson person)
        {
            using (var scope = ConnectionScope.Get())
            {
                // The where on TTTL.LocaleId drops tag types with no name in that locale, even
                // though the join is a left join.
                string sql = @"
                    select TTT.id, TTT.Color, TTTL.Name from TicketTagType TTT 
                    left join TicketTagTypeLoc TTTL on TTT.id = TTTL.TicketTagTypeId 
                    where TTTL.LocaleId = @localeId
                ";

                return scope.Connection.Query<TicketTagType>(
                    sql,
                    new { localeId = person.LocaleId() },
                    transaction: scope.Transaction);
            }
        }

        public void SetTag(int personId, int? ticketTagTypeId, IEnumerable<int> ticketIds)
        {
            // A non-null type inserts or replaces the person's tag on each ticket. A null type
            // removes the person's tags from those tickets instead.
            if (ticketTagTypeId != null)
            {
                using (var scope = ConnectionScope.Get())
                {
                    string sql = @"MERGE INTO TicketTag AS TARGET 
            USING (
            VALUES
                (@TicketId, @PersonId, @TicketTagTypeId)
            ) AS SOURCE (TicketId, PersonId, TicketTagTypeId)
            ON SOURCE.TicketId = TARGET.TicketId and SOURCE.PersonId = TARGET.PersonId
            WHEN MATCHED THEN
            UPDATE SET TicketTagTypeId = @TicketTagTypeId
            WHEN NOT MATCHED THEN
            INSERT (TicketId, PersonId, TicketTagTypeId)
            VALUES (SOURCE.TicketId, SOURCE.PersonId, SOURCE.TicketTagTypeId);
            ";

                    // Passing a list makes Dapper run the MERGE once per element, so an empty
                    // ticketIds runs no statement. Repeated ticket ids just update the same row
                    // again.
                    var ticketTags = new List<TicketTag>();
                    foreach (int ticketId in ticketIds)
                    {
                        ticketTags.Add(new TicketTag { PersonId = personId, TicketId = ticketId, TicketTagTypeId = ticketTagTypeId.Value });
                    }

                    scope.Connection.Execute(sql, ticketTags, transaction: scope.Transaction);
                }
            }
            else
            {
                using (var scope = ConnectionScope.Get())
                {
                    // Dapper expands ticketIds into a parameter list, and only this person's tags
                    // on those tickets are deleted.
                    scope.Connection.Execute(
                        "delete TicketTag where PersonId = @personId and TicketId in @ticketIds", 
                        new { personId, ticketIds }, 
                        transaction: scope.Transaction);
                }
            }
        }
    }
}
