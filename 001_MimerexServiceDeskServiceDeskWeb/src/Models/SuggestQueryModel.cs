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
    }
}
