/*
 * Manages script applications: reading one with its scripts, creating or updating it under a
 * unique name, enabling or disabling it, deleting it with its scripts, and importing it from an
 * exported model. App records go through the app repository and scripts through the script
 * repository. Compilation goes through the compiler from the compiler provider or, on import,
 * through ScriptService. Import builds on UpdateOrCreate and IsNameAlreadyUsed, so it inherits
 * their name checks.
 */
using System;
using System.Collections.Generic;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Repository.Common;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Repository.Common.Implementation;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Admin.Applications;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;
using Mimerex.API.Common.Model.Database;
using Mimerex.Apps;
using Mimerex.Global;
using Microsoft.Ajax.Utilities;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Service.Common.Implementation
{
    public class AppService : IAppService
    {
        public IScriptRepository scriptRepository = new ScriptRepository();
        public IScriptService scriptService = new ScriptService();
        public IAppRepository appRepository = new AppRepository();
        public ICompilerProvider compilerProvider = new CompilerProvider();

        /// <summary>
        /// The compiler is requested from the provider on every access rather than held in a field.
        /// </summary>
        private ICompiler Compiler => this.compilerProvider.GetCompiler();

        public AppModel GetById(int appId)
        {
            var app = this.appRepository.GetById(appId);
            // A missing app yields a placeholder model whose name is the localized not-found text,
            // not null, so callers get no exception.
            if (app == null)
            {
                return new AppModel()
                {
                    Name = Localization.RecordDoesNotExist
                };
            }

            var appModel = AutoMapperConfig.Configuration.CreateMapper().Map<AppModel>(app);

            var scripts = this.scriptRepository.GetByAppId(appId);

            appModel.Scripts = scripts;

            return appModel;
        }

        public void UpdateOrCreate(App appModel)
        {
            if (appModel == null)
            {
                throw new ArgumentNullException(nameof(appModel));
            }

            // The app's own id is passed so that an update keeping its current name is not
            // reported as a duplicate.
            if (this.appRepository.IsNameAlreadyUsed(appModel.id, appModel.Name))
            {
                throw new InvalidOperationException($"Application with name {appModel.Name} already exists");
            }

            // Creates a new app
            if (appModel.id == 0)
            {
                this.appRepository.Create(appModel);
            }
            // Updates the app
            else
            {
                this.appRepository.Update(appModel);
            }
        }

        public void AllowOrBlock(int appId, bool allow)
        {
            var appModelToBlock = this.appRepository.GetById(appId);

            if (appModelToBlock == null)
            {
                throw new InvalidOperationException($"Application with {nameof(appId)}: {appId} not found.");
            }
            // The record is written only when the enabled state actually changes.
            if (appModelToBlock.IsEnabled != allow)
            {
                appModelToBlock.IsEnabled = allow;
                this.appRepository.Update(appModelToBlock);
            }

            // If the app was allowed, all active app's scripts must be compiled
            if(allow)
            {
                // This runs on every allow call, including when the app was already enabled and
                // nothing was updated.
                this.Compiler.CompileApp(appId);
            }
        }

        public void Delete(int appId)
        {
            var appModelToDelete = this.appRepository.GetById(appId);
            if (appModelToDelete == null)
            {
                throw new InvalidOperationException($"Application with {nameof(appId)}: {appId} not found.");
            }

            // Scripts are removed before the app record they belong to.
            this.scriptRepository.DeleteScriptsByAppId(appId);

            this.appRepository.Delete(appModelToDelete);
        }

        public bool IsNameAlreadyUsed(int? appId, string name)
        {
            // An empty string is rejected with ArgumentNullException, the same as null.
            if (String.IsNullOrEmpty(name))
            {
                throw new ArgumentNullException(nameof(name));
            }

            return this.appRepository.IsNameAlreadyUsed(appId, name);
        }

        public int? GetIdByName(string name) => this.appRepository.GetIdByName(name);

        public void Import(App model, IEnumerable<Script> scripts)
        {
            if (model == null)
                throw new InvalidOperationException("Error during application import");

            // A name match means the import replaces that app. Its id is reused, so UpdateOrCreate
            // updates it and passes the duplicate-name check, and its old scripts are deleted
            // first.
            if (this.IsNameAlreadyUsed(null, model.Name))
            {
                var appIdToImport = this.GetIdByName(model.Name);

                if (appIdToImport != null)
                {
                    // Deletes all scripts from db with this appId
                    this.scriptRepository.DeleteScriptsByAppId(appIdToImport.Value);

                    // All scripts that are in import must have existing id of app
                    model.id = appIdToImport.Value;
                }
            }
            else
            {
                // Forcing id 0 makes UpdateOrCreate create a new app whatever id the imported
                // model carried.
                model.id = 0;
            }

            // Updates or creates new app 
            this.UpdateOrCreate(model);

            // Import only new scripts
            foreach(var script in scripts)
            {
                // New script
                script.id = 0;

                // Script must have existing id of app
                script.AppId = model.id;

                // Script code must end with one new line
                script.Code = StringLib.NormalizeLineEndings(script.Code);
                this.scriptRepository.Create(script);
            }

            // Compiles imported scripts, because they may use another imported scripts
            scripts.ForEach(script => scriptService.Compile(script));
        }
    }
}
