using System.Collections.Generic;
using Mimerex.API.Common.Model.Database;

namespace Mimerex.Apps
{
    /// <summary>
    /// Compiles the C# scripts of custom applications.
    /// </summary>
    public interface ICompiler
    {
        /// <summary>
        /// Compiles one script together with the library code of its app.
        /// </summary>
        CompilationResult Compile(Script script);

        /// <summary>
        /// Compiles every script of the app; the result is keyed by script id.
        /// </summary>
        Dictionary<int, CompilationResult> CompileApp(int appId);
    }
}
