/*
 * Stores and reads rows of the Apps.Script table, each tied to an app by AppId, using Dapper for
 * raw queries and Dapper.Contrib for keyed insert, update, delete and lookup. Each method opens
 * its own connection scope, passes that scope's transaction to the call, and disposes the scope on
 * return. Script names are checked within one app, and all scripts of an app can be removed
 * together.
 */
using Mimerex.API.Common.Model.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;
using Dapper;
using Dapper.Contrib.Extensions;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using System.Linq;
using System.Web;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Repository.Common.Implementation
{
    public class ScriptRepository : IScriptRepository
    {
        public Script? GetById(int id)
        {
            using (var scope = ConnectionScope.Get())
            {
                return scope.Connection.Get<Script>(id, transaction: scope.Transaction);
            }
        }

        public IEnumerable<Script> GetByAppId(int appId)
        {
            using (var scope = ConnectionScope.Get())
            {
                var query = "select * from Apps.Script where AppId = @appId";
                // Dapper buffers query results by default, so the sequence is filled before the
                // scope is disposed.
                var scripts = scope.Connection.Query<Script>(query, new { appId }, transaction: scope.Transaction);

                return scripts;
            }
        }

        public void Delete(Script model)
        {
            using (var scope = ConnectionScope.Get())
            {
                scope.Connection.Delete(model, transaction: scope.Transaction);
            }
        }

        public bool IsNameAlreadyUsed(object appId, int? scriptId, string name)
        {
            using (var scope = ConnectionScope.Get())
            {
                // Names clash only within the same app. A null scriptId means an unsaved script,
                // so any row with that name is a clash, while a match on the script's own id is
                // not.
                var query = "select id from Apps.Script where Name = @name and AppId = @appId";
                var scriptIdDb = scope.Connection.QueryFirstOrDefault<int?>(query, new { name, appId }, transaction: scope.Transaction);
                return scriptIdDb != null && scriptIdDb != scriptId;
            }
        }

        public void Update(Script scriptModel)
        {
            using (var scope = ConnectionScope.Get())
            {
                scope.Connection.Update(scriptModel, transaction: scope.Transaction);
            }
        }

        public void Create(Script scriptModel)
        {
            using (var scope = ConnectionScope.Get())
            {
                scope.Connection.Insert(scriptModel, transaction: scope.Transaction);
            }
        }

        public void DeleteScriptsByAppId(int appId)
        {
            using (var scope = ConnectionScope.Get())
            {
                // Removes every script of the app in one statement; an app with no scripts affects
                // no rows.
                var query = "delete Apps.Script where AppId = @appId";
                scope.Connection.Execute(query, new { appId }, transaction: scope.Transaction);
            }
        }
    }
}
