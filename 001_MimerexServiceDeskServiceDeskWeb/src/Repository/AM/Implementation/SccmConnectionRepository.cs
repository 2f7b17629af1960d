/*
 * Reads and writes SccmConnection rows through the generic Dapper.Contrib Get, Insert, Update and
 * Delete calls, which locate a row by the entity's key. Each method obtains a ConnectionScope and
 * runs its single call with the scope's connection and transaction.
 */
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using Dapper.Contrib.Extensions;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Repository.AM.Implementation
{
    public class SccmConnectionRepository : ISccmConnectionRepository
    {
        public SccmConnection GetById(int id)
        {
            using (var scope = ConnectionScope.Get())
            {
                // Get returns null when no row has this key.
                return scope.Connection.Get<SccmConnection>(id, transaction: scope.Transaction);
            }
        }

        public void Create(SccmConnection sccmConnection)
        {
            using (var scope = ConnectionScope.Get())
            {
                scope.Connection.Insert(sccmConnection, transaction: scope.Transaction);
            }
        }
        public void Update(SccmConnection sccmConnection)
        {
            using (var scope = ConnectionScope.Get())
            {
                scope.Connection.Update(sccmConnection, transaction: scope.Transaction);
            }
        }
        public void Delete(SccmConnection sccmConnection)
        {
            using (var scope = ConnectionScope.Get())
            {
                scope.Connection.Delete(sccmConnection, transaction: scope.Transaction);
            }
        }
    }
}
