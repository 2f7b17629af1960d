/*
 * Declares Script storage grouped under apps: reads by id or app id, create, update, single and
 * per-app delete, and a name check. That check takes the app id typed as object.
 */
using Mimerex.API.Common.Model.Database;
using System.Collections.Generic;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Repository.Common
{
    public interface IScriptRepository
    {
        Script GetById(int id);

        IEnumerable<Script> GetByAppId(int appId);

        void Delete(Script model);

        void DeleteScriptsByAppId(int appId);

        bool IsNameAlreadyUsed(object appId, int? scriptId, string name);

        void Update(Script scriptModel);

        void Create(Script scriptModel);
    }
}
