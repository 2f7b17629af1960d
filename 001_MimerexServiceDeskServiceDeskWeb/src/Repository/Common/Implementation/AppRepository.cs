/*
 * Reads and writes rows of the Apps.App table with Dapper, using Dapper.Contrib to map the App
 * model for keyed insert, update, delete and lookup. Every method opens its own connection scope,
 * passes that scope's transaction to each database call so the work joins whatever transaction the
 * scope carries, and disposes the scope before returning. The name checks use a raw query for the
 * id of a row with the given name.
 */
using Mimerex.API.Common.Model.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;
using Dapper;
using Dapper.Contrib.Extensions;
using System.Data.SqlClient;
using System.Linq;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Repository.Common.Implementation
{
    public class AppRepository : IAppRepository
    {
        public void Create(App appModel)
        {
            using (var scope = ConnectionScope.Get())
            {
                scope.Connection.Insert(appModel, transaction: scope.Transaction);
            }
        }

        public void Delete(App appModel)
        {
            using (var scope = ConnectionScope.Get())
            {
                scope.Connection.Delete(appModel, transaction: scope.Transaction);
            }
        }

        public bool IsNameAlreadyUsed(int? id, string name)
        {
            using (var scope = ConnectionScope.Get())
            {
                var query = "select id from Apps.App where Name = @name";
                var appId = scope.Connection.QueryFirstOrDefault<int?>(query, new { name }, transaction: scope.Transaction);
                // A null id means an unsaved app, so any match counts. With id 5, a match on row 5
                // gives false and a match on row 7 gives true. If several rows share the name,
                // only the first row returned is compared.
                return appId != null && appId != id;
            }
        }

        public App? GetById(int id)
        {
            using (var scope = ConnectionScope.Get())
            {
                return scope.Connection.Get<App>(id, transaction: scope.Transaction);
            }
        }

        public void Update(App appModel)
        {
            using (var scope = ConnectionScope.Get())
            {
                scope.Connection.Update(appModel, transaction: scope.Transaction);
            }
        }

        public int? GetIdByName(string name)
        {
            int? appId;
            using (var scope = ConnectionScope.Get())
            {
                // Returns null when no row has that name.
                appId = scope.Connection.QueryFirstOrDefault<int?>("select id from Apps.App where Name = @name", new { name }, transaction: scope.Transaction);
            }
            return appId;
        }
    }
}
