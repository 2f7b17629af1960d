using System.Linq;
using Dapper;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;

namespace Mimerex.API.SD
{
    /// <summary>
    /// Section (service) lookups used by ticket operations.
    /// </summary>
    public static class Section
    {
        /// <summary>
        /// The id of the section's solver when the section has exactly one, else 0.
        /// </summary>
        public static int GetOnlySolverId(int ticketId, int sectionId)
        {
            using (ScopeInfo scope = ConnectionScope.Get())
            {
                var solvers = scope.Connection.Query<int>(
                    "SELECT DISTINCT PersonId FROM HdSectionSolver WHERE HdSectionId = @sectionId",
                    new { sectionId }, scope.Transaction).ToList();
                return solvers.Count == 1 ? solvers[0] : 0;
            }
        }

        /// <summary>
        /// The state a new ticket moves to once it has a solver: the first state (by order)
        /// that the process allows after the given one and that is neither new, resolved nor
        /// closed; null when the process has none.
        /// </summary>
        internal static int? GetFirstStateAfterAssign(ScopeInfo scope, int stateId)
        {
            return scope.Connection.QueryFirstOrDefault<int?>(@"
SELECT TOP 1 TS.id FROM TicketStateRelation R
    JOIN TicketState TS ON TS.id = R.EndTicketStateId
WHERE R.BeginTicketStateId = @stateId AND TS.Removed IS NULL AND TS.TicketStateBehaviorId NOT IN (@isNew, @resolved, @closed)
ORDER BY TS.[Order], TS.id",
                new { stateId, isNew = Ticket.NewStateBehavior, resolved = Ticket.ResolvedStateBehavior, closed = Ticket.ClosedStateBehavior },
                scope.Transaction);
        }
    }
}
