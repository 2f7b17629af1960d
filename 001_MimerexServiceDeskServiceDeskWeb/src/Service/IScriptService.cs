/*
 * Declares script upkeep: delete, two name checks, update-or-create returning a Script, get by id,
 * and Compile, which returns CompilationError items.
 */
using System.Collections.Generic;
using Mimerex.Apps;
using Mimerex.Apps.Model;
using Mimerex.API.Common.Model.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Repository;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Service
{
    public interface IScriptService
    {
        void Delete(int scriptId);
        /// <summary>
        /// The name check is scoped by appId, and scriptId is nullable.
        /// </summary>
        bool IsNameAlreadyUsed(int appId, int? scriptId, string name);
        bool IsNameValid(string name);
        Script UpdateOrCreate(Script scriptModel);
        Script GetById(int scriptId);
        IEnumerable<CompilationError> Compile(Script model);
    }
}
