/*
 * Declares management of App records: get as an AppModel, update-or-create from the App entity,
 * allow or block by a boolean, delete, name checks, and import together with a set of scripts.
 */
using System.Collections.Generic;
using Mimerex.API.Common.Model.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Admin.Applications;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Admin.Scripts;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Repository;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Service
{
    public interface IAppService
    {
        AppModel GetById(int appId);
        void UpdateOrCreate(App appModel);
        void AllowOrBlock(int appId, bool allow);
        void Delete(int appId);
        /// <summary>
        /// Unlike the other members, appId is nullable here, and GetIdByName returns int?, so a
        /// name may resolve to no id.
        /// </summary>
        bool IsNameAlreadyUsed(int? appId, string name);
        int? GetIdByName(string name);
        void Import(App model, IEnumerable<Script> scripts);
    }
}
