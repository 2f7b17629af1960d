using System;
using System.Collections.Generic;
using Mimerex.API.Common.Model;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.AM.AMDocuments
{
    /// <summary>
    /// A document as the document form posts it (see AMDocumentService.CreateOrUpdate): Ids holds
    /// one id (edit), none (new) or several (only the folder changes). Objects and Licenses are
    /// comma-separated ids to link a new document to.
    /// </summary>
    public class AMDocumentsEditModel
    {
        public string Ids { get; set; }
        public int Type { get; set; }
        public string Name { get; set; }
        public string IdNumber { get; set; }
        public bool IsIdNumberGenerated { get; set; }
        public string ExternalIdNumber { get; set; }
        public DateTime? Issued { get; set; }
        public int? Vendor { get; set; }
        public int DocumentFolder { get; set; }
        public string Notes { get; set; }
        public bool SignedOnPaper { get; set; }
        public string Objects { get; set; }
        public string Licenses { get; set; }
        public IEnumerable<IAttachment> AttachmentsList { get; set; }
    }
}
