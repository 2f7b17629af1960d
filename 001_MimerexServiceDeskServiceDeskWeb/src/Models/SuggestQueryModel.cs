using System;
using System.Web;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models
{
    /// <summary>
    /// Suggestion request; Delimiter is carried with Query and Type.
    /// </summary>
    public class SuggestQueryModel
    {
        public string Query { get; set; }
        public string Type { get; set; }
        public string Delimiter { get; set; }

        /// <summary>
        /// The values of Type: a suggestion list for the typed Query, or the items of the values in
        /// Query (separated by Delimiter).
        /// </summary>
        public const string Suggestion = "suggestion";
        public const string Value = "value";
    }
}
