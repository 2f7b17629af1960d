using System.Collections.Generic;
using Mimerex.API.Common.Model.Database;
using Mimerex.Apps.Model;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Service.Common
{
    /// <summary>
    /// Scripts belonging to apps; a script name must be unique within its app and usable as a C#
    /// class name.
    /// </summary>
    public interface IScriptService
    {
        /// <summary>
        /// Deletes script
        /// </summary>
        void Delete(int scriptId);

        /// <summary>
        /// Checks if the script name is not taken, script name needs to be unique on the level of app
        /// </summary>
        bool IsNameAlreadyUsed(int appId, int? scriptId, string name);

        /// <summary>
        /// Checks if the script name does not contain special characters and schould be valid as C# class name
        /// </summary>
        bool IsNameValid(string name);

        /// <summary>
        /// Updates or creates script
        /// </summary>
        Script UpdateOrCreate(Script scriptModel);

        /// <summary>
        /// Gets script by id
        /// </summary>
        Script GetById(int scriptId);

        /// <summary>
        /// Compiles one specific script file, represented by model
        /// </summary>
        IEnumerable<CompilationModel> Compile(Script model);
    }
}
