using Mimerex.API.Common.Model.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Admin.Applications;
using System.Collections.Generic;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Service.Common
{
    /// <summary>
    /// Manages custom apps; Import takes the app together with its scripts so both arrive in one
    /// call.
    /// </summary>
    public interface IAppService
    {
        /// <summary>
        /// Gets app model by its id
        /// </summary>
        AppModel GetById(int appId);

        /// <summary>
        /// Creates or updates app
        /// </summary>
        void UpdateOrCreate(App appModel);

        /// <summary>
        /// Allows or blocks the app
        /// </summary>
        void AllowOrBlock(int appId, bool allow);

        /// <summary>
        /// Deletes the app
        /// </summary>
        void Delete(int appId);

        /// <summary>
        /// Checks if app name has not been already used
        /// </summary>
        bool IsNameAlreadyUsed(int? appId, string name);

        /// <summary>
        /// Finds and returns app id by app name
        /// </summary>
        int? GetIdByName(string name);

        /// <summary>
        /// Imports application
        /// </summary>
        void Import(App model, IEnumerable<Script> scripts);
    }
}
