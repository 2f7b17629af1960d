// Stand-in for LibSassHost.Helpers.SassErrorHelpers (package LibSassHost, not served here): the text that
// describes a Sass error.
using System.Text;

namespace LibSassHost.Helpers
{
    public static class SassErrorHelpers
    {
        public static string GenerateErrorDetails(SassException exception, bool omitMessage = false)
        {
            var details = new StringBuilder();
            if (!omitMessage) details.AppendLine("Message: " + exception.Message);
            if (exception is SassCompilationException compilation)
            {
                if (!string.IsNullOrEmpty(compilation.File)) details.AppendLine("File: " + compilation.File);
                if (compilation.LineNumber > 0) details.AppendLine("Line number: " + compilation.LineNumber);
                if (compilation.ColumnNumber > 0) details.AppendLine("Column number: " + compilation.ColumnNumber);
            }
            return details.ToString().TrimEnd();
        }
    }
}
