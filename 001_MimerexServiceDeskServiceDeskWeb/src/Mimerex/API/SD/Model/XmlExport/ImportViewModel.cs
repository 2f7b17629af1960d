using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;

namespace Mimerex.API.SD.Model.XmlExport
{
    /// <summary>
    /// The outcome of checking or importing a section file: the problems found (the file is valid
    /// without any) and the sections created, shown as HTML (HtmlInfo).
    /// </summary>
    public class ImportViewModel
    {
        public List<string> Errors { get; } = new List<string>();
        public List<string> ImportedSections { get; } = new List<string>();
        /// <summary>Names of the sections the file holds.</summary>
        public List<string> Sections { get; } = new List<string>();
        public bool Valid => !Errors.Any();
        public string FileName { get; set; }
        public string XmlGuid { get; set; }
        public int? ParentSectionId { get; set; }
        public string HtmlInfo { get; private set; }

        /// <summary>
        /// The problems, else the sections the file holds (imported: the sections created), as
        /// HTML lists.
        /// </summary>
        public void BuildHtml(bool imported)
        {
            var html = new StringBuilder();
            if (!Valid)
            {
                html.Append("<ul class=\"import-errors\">");
                foreach (var error in Errors)
                    html.Append("<li>" + WebUtility.HtmlEncode(error) + "</li>");
                html.Append("</ul>");
            }
            else
            {
                html.Append("<ul class=\"import-sections\">");
                foreach (var name in imported ? ImportedSections : Sections)
                    html.Append("<li>" + WebUtility.HtmlEncode(name) + "</li>");
                html.Append("</ul>");
            }
            HtmlInfo = html.ToString();
        }

        /// <summary>Records the import (the file and the sections created) in the audit log.</summary>
        public void LogImport()
        {
            Mimerex.API.Common.AuditLog.LogAuditRecord(Mimerex.API.Common.AuditLog.MessageType.Edit, new[]
            {
                new KeyValuePair<string, string>("Import", FileName ?? string.Empty),
                new KeyValuePair<string, string>("Sections", string.Join(", ", ImportedSections)),
                new KeyValuePair<string, string>("Errors", string.Join(", ", Errors))
            });
        }
    }
}
