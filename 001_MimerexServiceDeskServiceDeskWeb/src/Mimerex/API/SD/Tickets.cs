using System.Collections.Generic;
using System.Linq;
using Dapper;
using Mimerex.API.SD.Model;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Exceptions;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;
using ActKind = Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database.tActKind.ActKind;

namespace Mimerex.API.SD
{
    /// <summary>
    /// Operations on several tickets at once.
    /// </summary>
    public static class Tickets
    {
        /// <summary>
        /// True when merging would relate the target ticket with itself: some of the tickets
        /// (sources and target) are related with each other.
        /// </summary>
        public static bool CheckCyclicRelationsBeforeMergingTicket(IEnumerable<int> sourceTicketIds, int targetTicketId)
        {
            var ids = (sourceTicketIds ?? Enumerable.Empty<int>()).Append(targetTicketId).Distinct().ToList();
            using (ScopeInfo scope = ConnectionScope.Get())
            {
                return scope.Connection.ExecuteScalar<int>(@"
SELECT COUNT(*) FROM TicketRelation
WHERE Removed IS NULL AND BeginHdTicketId IN @ids AND EndHdTicketId IN @ids",
                    new { ids }, scope.Transaction) > 0;
            }
        }

        /// <summary>
        /// Merges the source tickets into the target: their acts, linked objects, request
        /// participants and relations pass to the target (relations among the merged tickets are
        /// refused unless removeRelations, which removes them), the target's work and travel
        /// totals grow by theirs, and the sources are removed with an act that names the target.
        /// </summary>
        public static void Merge(IEnumerable<int> sourceTicketIds, int targetTicketId, bool removeRelations)
        {
            var sources = (sourceTicketIds ?? Enumerable.Empty<int>()).Distinct().ToList();
            if (sources.Contains(targetTicketId))
                throw new ValidationException("SourceTicketId", Localization.CantMergeTicketIntoItself);
            if (!sources.Any())
                return;
            if (!removeRelations && CheckCyclicRelationsBeforeMergingTicket(sources, targetTicketId))
                throw new ValidationException("RemoveRelations", Localization.InvalidValue);

            int authorId;
            try
            {
                authorId = ServiceDesk.ServiceDeskWebApp.Infrastructure.PersonPrincipal.CurrentPersonId;
            }
            catch (System.Exception)
            {
                authorId = 0;
            }

            using (ScopeInfo scope = ConnectionScope.Get())
            {
                var all = sources.Append(targetTicketId).ToList();
                if (removeRelations)
                    scope.Connection.Execute(@"
UPDATE TicketRelation SET Removed = GETUTCDATE(), RemovedByPersonId = @authorId
WHERE Removed IS NULL AND BeginHdTicketId IN @all AND EndHdTicketId IN @all",
                        new { all, authorId }, scope.Transaction);

                string targetTag = scope.Connection.QueryFirstOrDefault<string>("SELECT sHdTicketMessageTag FROM tHdTicket WHERE iHdTicketId = @targetTicketId",
                    new { targetTicketId }, scope.Transaction);
                foreach (int sourceId in sources)
                {
                    scope.Connection.Execute(@"
UPDATE tAct SET liActHdTicketId = @targetTicketId WHERE liActHdTicketId = @sourceId;
UPDATE TicketNode SET TicketId = @targetTicketId
WHERE TicketId = @sourceId AND NodeId NOT IN (SELECT NodeId FROM TicketNode WHERE TicketId = @targetTicketId AND Removed IS NULL);
INSERT INTO TicketRequestParticipant (TicketId, PersonId)
SELECT @targetTicketId, PersonId FROM TicketRequestParticipant
WHERE TicketId = @sourceId AND PersonId NOT IN (SELECT PersonId FROM TicketRequestParticipant WHERE TicketId = @targetTicketId);
DELETE FROM TicketRequestParticipant WHERE TicketId = @sourceId;
UPDATE TicketRelation SET BeginHdTicketId = @targetTicketId WHERE BeginHdTicketId = @sourceId AND Removed IS NULL;
UPDATE TicketRelation SET EndHdTicketId = @targetTicketId WHERE EndHdTicketId = @sourceId AND Removed IS NULL;
UPDATE tHdTicket SET
    WorkHours = ISNULL(WorkHours, 0) + ISNULL((SELECT S.WorkHours FROM tHdTicket S WHERE S.iHdTicketId = @sourceId), 0),
    TravelHours = ISNULL(TravelHours, 0) + ISNULL((SELECT S.TravelHours FROM tHdTicket S WHERE S.iHdTicketId = @sourceId), 0),
    TravelKm = ISNULL(TravelKm, 0) + ISNULL((SELECT S.TravelKm FROM tHdTicket S WHERE S.iHdTicketId = @sourceId), 0),
    LastActionDate = GETUTCDATE()
WHERE iHdTicketId = @targetTicketId;
UPDATE tHdTicket SET dHdTicketRemoved = GETUTCDATE(), WorkHours = 0, TravelHours = 0, TravelKm = 0 WHERE iHdTicketId = @sourceId",
                        new { sourceId, targetTicketId }, scope.Transaction);

                    Act.Insert(scope, sourceId, targetTag, null, authorId, null, (int)ActKind.SystemEvent, new ActCreateSettings { IgnoreRights = true });
                    Ticket.NewTicketChange(sourceId, authorId, "tHdTicket", "dHdTicketRemoved", null, targetTicketId);
                }
                Ticket.UpdateFts(targetTicketId);
            }
        }
    }
}
