/*
 * Script storage contract: read by id or by app id, create, update, delete one script or every
 * script of an app, and a name check within an app whose app id parameter is typed dynamic.
 */
using Mimerex.API.Common.Model.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models;
using Dapper;
using System.Collections.Generic;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Repository
{
    public interface IScriptRepository
    {
        Script GetById(int id);

        IEnumerable<Script> GetByAppId(int appId);

        void Delete(Script model);

        void DeleteScriptsByAppId(int appId);

        bool IsNameAlreadyUsed(dynamic appId, int? scriptId, string name);

        void Update(Script scriptModel);

        void Create(Script scriptModel);
    }
}
