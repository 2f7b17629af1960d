using System;
using System.Web;
using System.Web.Mvc;
using System.Web.UI;
using Mimerex.API.Common.Model.Database.Query;
using Mimerex.API.Utils.SmtpMail;
using Mimerex.Context;
using Mimerex.Global;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Service.AM;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Service.AM.Implementation;
namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.AM.Objects
{
    /// <summary>
    /// Data sent from the print form to create the PDF and store it as a document.
    /// </summary>
    public class GeneratePdfModel
    {
        public DateTime IssuedDate { get; set; }
        public string DocumentNumber { get; set; }
        public string Text { get; set; }
        public int? SourceObjectId { get; set; }
        public int? DestinationObjectId { get; set; }
        public int DocumentFolderId { get; set; }
        public bool GenerateNewDocument { get; set; }
        public int GeneratedDocumentId { get; set; }
        /// <summary>
        /// Holds a TransferConfirmType value from ObjectsPrintModel as a plain int.
        /// </summary>
        public int TransferConfirmType { get; set; }
        public string Html { get; set; }
        public int CreatorId { get; set; }
        public bool Invalidated { get; set; }
        /// <summary>
        /// Object IDs for the document, held as one string.
        /// </summary>
        public string ObjectIds { get; set; }
        public string HandingOverUserName { get; set; }
        public string RecipientUserName { get; set; }

        public PrintReportTemplateInfo.PrintTemplateType PrintTemplateType { get; set; }
    }
}
