/*
 * Backs the admin script editor. It maps script view models to Script entities and saves, renames,
 * deletes and loads them through a script service. Scripts are compiled both when opened for
 * editing and when code is saved. Name checks run in a fixed order, stop at the first failure, and
 * write the error into MVC model state.
 */
using Mimerex.API.Common.Model.Database;
using Mimerex.Apps.Model;
using static Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.AutoMapperConfig;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Service.Common;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Service.Common.Implementation;
using Mimerex.ServiceDesk.ServiceDeskWebApp.ViewModels.Admin;
using AutoMapper;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Linq;
using System.Web.Mvc;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Admin.Scripts
{
    public class ScriptModel : Script
    {
        private IScriptService scriptService = new ScriptService();
        public Mimerex.API.Common.Model.Database.App Application { get; set; }

        private IMapper mapper = Configuration.CreateMapper();

        public ScriptModel()
        {
        }

        public int CreateOrUpdate(NewScriptViewModel model)
        {
            var dbModel = mapper.Map<Script>(model);

            scriptService.UpdateOrCreate(dbModel);

            // The id is read from the mapped object after saving, so the caller gets whatever id
            // the service leaves on that instance.
            return dbModel.id;
        }

        public void Delete(int id)
        {
            scriptService.Delete(id);
        }

        public bool IsNameAlreadyUsed(int appId, int? scriptId, string name)
        {
            return scriptService.IsNameAlreadyUsed(appId, scriptId, name);
        }

        internal bool IsNameValid(string name)
        {
            return scriptService.IsNameValid(name);
        }

        internal void Rename(RenameScriptViewModel viewModel)
        {
            var script = scriptService.GetById(viewModel.ScriptId);
            // Maps onto the loaded entity rather than a new one, so fields the rename mapping does
            // not touch keep their stored values when the whole entity is saved.
            mapper.Map(viewModel, script);
            scriptService.UpdateOrCreate(script);
        }

        public EditScriptViewModel ToEditScriptViewModel(int scriptId)
        {
            var script = scriptService.GetById(scriptId);
            var editScriptViewModel = mapper.Map<EditScriptViewModel>(script);
            var compilationResults = scriptService.Compile(script);
            if (compilationResults != null && compilationResults.Any())
            {
                // Keeps only Error and Warning severities and serializes each set as a JSON array.
                // If the compiler returns null or nothing, Errors and Warnings keep whatever the
                // mapping set.
                editScriptViewModel.Errors = JsonConvert.SerializeObject(compilationResults.Where(c => c.Severity == Microsoft.CodeAnalysis.DiagnosticSeverity.Error));
                editScriptViewModel.Warnings = JsonConvert.SerializeObject(compilationResults.Where(c => c.Severity == Microsoft.CodeAnalysis.DiagnosticSeverity.Warning));
            }
            return editScriptViewModel;
        }

        public void CheckScriptName(ModelStateDictionary state, string name, int appId, int? scriptId)
        {
            // Example: an empty name adds only FillInThisField and calls no service. A well-formed
            // but taken name passes the first two checks and gets ScriptWithThisNameAlreadyExists.
            // Every error goes under the Name key.
            if (string.IsNullOrEmpty(name))
            {
                state.AddModelError("Name", Localization.FillInThisField);
                return;
            }

            if (!IsNameValid(name))
            {
                state.AddModelError("Name", Localization.WrongFormat);
                return;
            }

            if (IsNameAlreadyUsed(appId, scriptId, name))
            {
                state.AddModelError("Name", Localization.ScriptWithThisNameAlreadyExists);
            }
        }
        public IEnumerable<CompilationModel> SaveAndCompile(int id, string code)
        {
            var script = scriptService.GetById(id);
            // Saves the code before compiling, so it is kept even when compilation reports errors.
            script.Code = code;
            scriptService.UpdateOrCreate(script);

            return scriptService.Compile(script);
        }
    }
}
