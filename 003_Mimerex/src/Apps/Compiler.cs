using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Dapper;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Mimerex.API.Common.Model.Database;
using Mimerex.Apps.Model;
using Mimerex.Context;

namespace Mimerex.Apps
{
    /// <summary>
    /// Compiles scripts with Roslyn against the assemblies loaded in the running application, so a
    /// script can use everything the application itself uses (Mimerex.dll, System.Data, ...).
    /// A script is compiled with the library code (IsLibCode) of its app.
    /// </summary>
    public class Compiler : ICompiler
    {
        private readonly Func<int, IEnumerable<Script>> appScripts;
        private readonly Lazy<List<MetadataReference>> references = new Lazy<List<MetadataReference>>(LoadReferences);

        public Compiler() : this(GetScriptsOfApp)
        {
        }

        /// <param name="appScripts">Gives the scripts of an app by its id.</param>
        public Compiler(Func<int, IEnumerable<Script>> appScripts)
        {
            this.appScripts = appScripts;
        }

        public CompilationResult Compile(Script script)
        {
            if (script == null) throw new ArgumentNullException(nameof(script));
            var libraries = appScripts(script.AppId).Where(s => s.IsLibCode && s.id != script.id);
            return Compile(script, libraries);
        }

        public Dictionary<int, CompilationResult> CompileApp(int appId)
        {
            var scripts = appScripts(appId).ToList();
            var libraries = scripts.Where(s => s.IsLibCode).ToList();
            var result = new Dictionary<int, CompilationResult>();
            foreach (var script in scripts)
            {
                result[script.id] = Compile(script, libraries.Where(s => s.id != script.id));
            }
            return result;
        }

        private CompilationResult Compile(Script script, IEnumerable<Script> libraries)
        {
            var options = new CSharpParseOptions(LanguageVersion.Latest);
            var tree = CSharpSyntaxTree.ParseText(script.Code ?? "", options, ScriptPath(script));
            var trees = new List<SyntaxTree> { tree };
            trees.AddRange(libraries.Select(l => CSharpSyntaxTree.ParseText(l.Code ?? "", options, ScriptPath(l))));

            var compilation = CSharpCompilation.Create(
                "Script_" + Guid.NewGuid().ToString("N"),
                trees,
                references.Value,
                new CSharpCompilationOptions(OutputKind.DynamicallyLinkedLibrary));

            List<Diagnostic> diagnostics;
            using (var output = new MemoryStream())
            {
                diagnostics = compilation.Emit(output).Diagnostics.ToList();
            }

            var errors = diagnostics.Where(d => d.Severity == DiagnosticSeverity.Error).Select(ToModel).ToList();
            var warnings = diagnostics.Where(d => d.Severity == DiagnosticSeverity.Warning).Select(ToModel).ToList();
            return new CompilationResult
            {
                CompilationSucceeded = errors.Count == 0,
                CompilationErrors = errors.Count == 0 ? null : errors,
                CompilationWarnings = warnings.Count == 0 ? null : warnings
            };
        }

        private static string ScriptPath(Script script)
        {
            return (script.Name ?? ("Script" + script.id)) + ".cs";
        }

        private static CompilationModel ToModel(Diagnostic diagnostic)
        {
            var position = diagnostic.Location.GetLineSpan().StartLinePosition;
            return new CompilationModel
            {
                Row = position.Line + 1,
                Column = position.Character + 1,
                Text = diagnostic.GetMessage(),
                FullText = diagnostic.ToString(),
                Severity = diagnostic.Severity
            };
        }

        private static List<MetadataReference> LoadReferences()
        {
            // Every assembly the application has loaded, plus the framework assemblies a script
            // commonly names, each once by file.
            foreach (var name in new[] { "netstandard", "System", "System.Core", "System.Data", "System.Xml", "System.Xml.Linq", "System.Web", "System.Configuration", "Microsoft.CSharp" })
            {
                try { AppDomain.CurrentDomain.Load(name); } catch (Exception) { }
            }
            var files = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var result = new List<MetadataReference>();
            foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                string location;
                try { location = assembly.IsDynamic ? null : assembly.Location; } catch (NotSupportedException) { location = null; }
                if (string.IsNullOrEmpty(location) || !File.Exists(location) || !files.Add(location)) continue;
                result.Add(MetadataReference.CreateFromFile(location));
            }
            return result;
        }

        private static IEnumerable<Script> GetScriptsOfApp(int appId)
        {
            using (var scope = MimerexContext.DbContextProvider.GetCurrentContext().GetScope())
            {
                return scope.Connection.Query<Script>("select * from Apps.Script where AppId = @appId", new { appId }, transaction: scope.Transaction).ToList();
            }
        }
    }
}
