/*
 * Compiles, validates, saves and deletes scripts belonging to an application. Compile treats a
 * library script specially: because the app's scripts depend on it, it recompiles the whole app
 * and reports the compilable scripts that failed as one extra error. That error is merged with the
 * library script's own errors and warnings. UpdateOrCreate checks that the name is unique within
 * the app and valid as an identifier before stamping the change time and saving.
 */
using Mimerex.API.Common.Model.Database;
using Mimerex.Apps;
using Mimerex.Apps.Model;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Repository.Common;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Repository.Common.Implementation;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;
using System;
using System.Collections.Generic;
using System.Linq;
using System.CodeDom.Compiler;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Service.Common.Implementation
{
	public class ScriptService : IScriptService
    {
        public IScriptRepository scriptRepository = new ScriptRepository();
        public IAppRepository appRepository = new AppRepository();
        public ICompilerProvider compilerProvider = new CompilerProvider();

        private ICompiler Compiler => this.compilerProvider.GetCompiler();

        public IEnumerable<CompilationModel> Compile(Script model)
        {
            CompilationResult result;

            // Compiles only the script
            if (!model.IsLibCode)
            {
                result = this.Compiler.Compile(model);

                // Errors and warnings are merged with Union, which also drops duplicates. If there
                // is no error list, the warnings alone are returned, and a null result gives an
                // empty sequence.
                return result?.CompilationErrors == null ? result?.CompilationWarnings ?? Enumerable.Empty<CompilationModel>() : result.CompilationErrors.Union(result.CompilationWarnings ?? Enumerable.Empty<CompilationModel>());
            }
            // Compiles all of the scripts and library together, because they are depended on each other
            else
            {
                var scripts = this.scriptRepository.GetByAppId(model.AppId);
                // CompileApp returns one result per script id, and each result is matched back to
                // the scripts loaded just above to get its name.
                var resultDict = this.Compiler.CompileApp(model.AppId);

                var scriptsOnCreateCompileError = new List<string>();

                foreach (KeyValuePair<int, CompilationResult> scriptResult in resultDict)
                {
                    // First throws if a result id has no matching script in the list loaded above.
                    var script = scripts.Where(s => s.id == scriptResult.Key).First();
                    // Scripts that are not compilable are left out of the failure list even when
                    // their compilation did not succeed.
                    if (!scriptResult.Value.CompilationSucceeded && script.IsCompilable)
                    {
                        scriptsOnCreateCompileError.Add(script.Name);
                    }
                }

                // The library script is also compiled on its own to get the diagnostics shown for
                // it.
                var defScript = this.Compiler.Compile(model);
                IEnumerable<CompilationModel> compilationErrors = defScript?.CompilationErrors;

                if (scriptsOnCreateCompileError.Any())
                {
                    var customErr = Localization.CouldntCompileFollowingScripts + String.Join(", ", scriptsOnCreateCompileError);
                    // The summary goes in at row 0, column 0 as a single extra error. When the
                    // library script produced no error list, the summary is the only error.
                    compilationErrors = (compilationErrors ?? Enumerable.Empty<CompilationModel>()).Append(new CompilationModel { Column = 0, Row = 0, FullText = customErr, Text = customErr, Severity = Microsoft.CodeAnalysis.DiagnosticSeverity.Error });
                }


                // This is the same merge as for a plain script. For example, two library errors,
                // the failure summary and one warning give four entries when all are distinct.
                return compilationErrors == null ? defScript?.CompilationWarnings ?? Enumerable.Empty<CompilationModel>() : compilationErrors.Union(defScript?.CompilationWarnings ?? Enumerable.Empty<CompilationModel>());
			}

		}

        public void Delete(int scriptId)
        {
            var scriptModelToDelete = this.scriptRepository.GetById(scriptId);
            if (scriptModelToDelete == null)
            {
                throw new InvalidOperationException($"Script with {nameof(scriptId)}: {scriptId} was not found.");
            }

           this.scriptRepository.Delete(scriptModelToDelete);
        }

        public Script GetById(int scriptId)
        {
            // Non-positive ids are rejected before the repository is queried.
            if (scriptId <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(scriptId));
            }
            return scriptRepository.GetById(scriptId);
        }

        public bool IsNameAlreadyUsed(int appId, int? scriptId, string name)
        {
            // The app must exist; a missing one throws ArgumentOutOfRangeException rather than
            // returning false.
            var application = this.appRepository.GetById(appId);
            if (application == null)
            {
                throw new ArgumentOutOfRangeException($"Application with {nameof(appId)}: {appId} was not found.");
            }

            return this.scriptRepository.IsNameAlreadyUsed(appId, scriptId, name);
        }   

        public bool IsNameValid(string name)
        {
            // The name is used as a class name, so it must be a valid identifier. For example,
            // MyScript passes, while 1Script or my-script fail.
            return CodeGenerator.IsValidLanguageIndependentIdentifier(name);
        }

        public Script UpdateOrCreate(Script scriptModel)
        {
            if (scriptModel == null)
            {
                throw new ArgumentNullException(nameof(scriptModel));
            }

            // Passing the script's own id lets an update keep its current name.
            if(this.scriptRepository.IsNameAlreadyUsed(scriptModel.AppId, scriptModel.id, scriptModel.Name))
            {
                throw new ArgumentException($"Script with name {scriptModel.Name} already exists within this application");
            }

            if(!this.IsNameValid(scriptModel.Name))
            {
                throw new ArgumentException($"Script name {scriptModel.Name} is invalid name for class");
            }

            // The change time is set in UTC only after both checks pass, so a rejected save leaves
            // the model unchanged.
            scriptModel.LastChanged = DateTime.UtcNow;

            // Id 0 marks a new script; any other id updates the existing record.
            if (scriptModel.id == 0)
            {
                this.scriptRepository.Create(scriptModel);
            }
            else
            {
                this.scriptRepository.Update(scriptModel);
            }

            return scriptModel;
        }
    }
}
