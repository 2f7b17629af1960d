/*
 * Updates tblLog rows linked to a kind, either marking them removed or clearing their kind
 * reference, on the scope's transaction.
 */
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;
using Dapper;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Repository.AM.Implementation
{
    public class LogRepository : ILogRepository
    {
        /// <summary>
        /// Stamps every log row of the kind with the current UTC time and the current person's id.
        /// If both methods are used for one kind, this one must run first, since afterwards no row
        /// matches KindId.
        /// </summary>
        public void SetRemovedDateForKind(int kindId)
        {
            using (ScopeInfo scope = ConnectionScope.Get())
            {
                string sql = $"UPDATE tblLog SET RemovedDate = GETUTCDATE(), RemovedByPersonId = @personId WHERE KindId = @kindId";

                scope.Connection.Execute(sql, new {
                    personId = PersonPrincipal.CurrentPersonId,
                    kindId 
                }, scope.Transaction);
            }
        }
        /// <summary>
        /// Detaches log rows from the kind by setting KindId to null, leaving the rest of each row
        /// as it is.
        /// </summary>
        public void RemoveReferenceForKind(int kindId)
        {
            using (ScopeInfo scope = ConnectionScope.Get())
            {
                string sql = $"UPDATE tblLog SET KindId = null WHERE KindId = @kindId";

                scope.Connection.Execute(sql, new
                {
                    kindId
                }, scope.Transaction);
            }
        }
    }
}
