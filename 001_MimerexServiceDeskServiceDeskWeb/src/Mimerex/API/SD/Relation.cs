using System.Collections.Generic;
using System.Linq;
using Dapper;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Exceptions;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;

namespace Mimerex.API.SD
{
    /// <summary>
    /// Links of tickets with objects (assets): TicketNode rows, removed softly so that the
    /// ticket's log can show when a link was made and when it was taken away.
    /// </summary>
    public static class Relation
    {
        /// <summary>
        /// Links the object to the ticket; an object linked already is refused, or with
        /// ignoreExisting left as it is.
        /// </summary>
        public static void CreateWithObject(int ticketId, int objectId, int personId, bool ignoreExisting = false)
        {
            using (ScopeInfo scope = ConnectionScope.Get())
            {
                bool exists = scope.Connection.ExecuteScalar<int>(
                    "SELECT COUNT(*) FROM TicketNode WHERE TicketId = @ticketId AND NodeId = @objectId AND Removed IS NULL",
                    new { ticketId, objectId }, scope.Transaction) > 0;
                if (exists)
                {
                    if (ignoreExisting)
                        return;
                    throw new ValidationException("ObjectId", Localization.AlreadyInDb);
                }
                scope.Connection.Execute(@"
INSERT INTO TicketNode (TicketId, NodeId, Created, CreatedByPersonId) VALUES (@ticketId, @objectId, GETUTCDATE(), @personId);
UPDATE tHdTicket SET LastActionDate = GETUTCDATE() WHERE iHdTicketId = @ticketId",
                    new { ticketId, objectId, personId }, scope.Transaction);
            }
        }

        /// <summary>Takes the object away from each of the tickets.</summary>
        public static void RemoveMultipleWithObject(IEnumerable<int> ticketIds, int objectId, int personId, bool ignoreMissing = false)
        {
            foreach (int ticketId in (ticketIds ?? Enumerable.Empty<int>()).Distinct())
                RemoveWithObjectsByIds(ticketId, new[] { objectId }, personId, ignoreMissing);
        }

        /// <summary>
        /// Takes the objects away from the ticket; an object that isn't linked is refused, or with
        /// ignoreMissing passed over.
        /// </summary>
        public static void RemoveWithObjectsByIds(int ticketId, IEnumerable<int> objectIds, int personId, bool ignoreMissing = false)
        {
            using (ScopeInfo scope = ConnectionScope.Get())
            {
                foreach (int objectId in (objectIds ?? Enumerable.Empty<int>()).Distinct())
                {
                    int removed = scope.Connection.Execute(@"
UPDATE TicketNode SET Removed = GETUTCDATE(), RemovedByPersonId = @personId
WHERE TicketId = @ticketId AND NodeId = @objectId AND Removed IS NULL",
                        new { ticketId, objectId, personId }, scope.Transaction);
                    if (removed == 0 && !ignoreMissing)
                        throw new ValidationException("ObjectId", Localization.RecordDoesNotExist);
                }
                scope.Connection.Execute("UPDATE tHdTicket SET LastActionDate = GETUTCDATE() WHERE iHdTicketId = @ticketId", new { ticketId }, scope.Transaction);
            }
        }
    }
}
