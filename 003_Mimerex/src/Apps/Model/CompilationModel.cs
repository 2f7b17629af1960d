using Microsoft.CodeAnalysis;

namespace Mimerex.Apps.Model
{
    /// <summary>
    /// One compiler message for the script editor: row and column are 1-based positions in the
    /// script's own code.
    /// </summary>
    public class CompilationModel
    {
        public int Row { get; set; }
        public int Column { get; set; }
        public string Text { get; set; }
        public string FullText { get; set; }
        public DiagnosticSeverity Severity { get; set; }
    }
}
