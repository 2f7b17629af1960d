using System.Linq;
using System.Text.RegularExpressions;

namespace Mimerex.API.Utils
{
    public static class SqlHelpers
    {
        private static readonly Regex Whitespace = new Regex(@"\s+", RegexOptions.Compiled);

        /// <summary>
        /// SQL condition of a full-text search: every word of the query occurs in at least one of
        /// the columns (ignoring case and diacritics), followed by extraCond as given (for example
        /// " OR ..."). A query without words matches nothing. The words are written as N'...'
        /// literals with quotes doubled and LIKE wildcards escaped.
        /// </summary>
        public static string FTSBuildCondition(string query, string[] columns, string extraCond = null)
        {
            var words = Whitespace.Split(query ?? string.Empty).Where(w => w.Length > 0).ToList();
            string condition;
            if (words.Count == 0 || columns == null || columns.Length == 0)
            {
                condition = "1 = 0";
            }
            else
            {
                condition = string.Join(" AND ", words.Select(word =>
                {
                    string literal = word.Replace("\\", "\\\\").Replace("%", "\\%").Replace("_", "\\_").Replace("[", "\\[").Replace("'", "''");
                    return "(" + string.Join(" OR ", columns.Select(column => string.Format(
                        "{0} COLLATE Latin1_General_CI_AI LIKE N'%{1}%' ESCAPE '\\'", column, literal))) + ")";
                }));
            }
            return condition + (extraCond ?? string.Empty);
        }
    }
}
