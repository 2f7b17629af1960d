using System.Collections.Generic;
using Mimerex.Apps.Model;

namespace Mimerex.Apps
{
    /// <summary>
    /// Outcome of compiling one script. A list with nothing in it is left null.
    /// </summary>
    public class CompilationResult
    {
        public IEnumerable<CompilationModel> CompilationErrors { get; set; }
        public IEnumerable<CompilationModel> CompilationWarnings { get; set; }
        public bool CompilationSucceeded { get; set; }
    }
}
