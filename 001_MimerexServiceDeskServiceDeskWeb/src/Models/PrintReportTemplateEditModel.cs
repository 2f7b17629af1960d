/*
 * Backs the form for editing a print report template's name, description and attached template
 * files. GetById wraps the stored template together with its current documents. Validate checks
 * that the name is unique and counts header, body and footer files across new uploads and kept
 * attachments. Execute updates the row, removes attachments marked for deletion and saves new
 * uploads, all in one transaction. AttachmentsToDelete, a comma-separated list of document ids, is
 * shared by Execute, Validate and ReloadAttachmentsList.
 */
namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models
{
    using System.Collections.Generic;
    using System.ComponentModel.DataAnnotations;
    using System.Linq;
    using System.Web;
    using System.Web.Mvc;
    using System.Web.UI;

    using Dapper.Contrib.Extensions;

    using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
    using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;
    using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
    using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Grid;
    using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;

    public class PrintReportTemplateEditModel : PrintReportTemplate
    {
        [Required]
        public override string Name
        {
            get => base.Name;
            set => base.Name = value;
        }

        /// <summary>
        /// AttachmentList holds the existing documents, Attachments carries the upload session
        /// through its UniqueUploadId, and AttachmentsToDelete lists document ids as text.
        /// </summary>
        public IEnumerable<tDocument> AttachmentList { get; set; }
        public AttachmentsModel Attachments { get; set; }
        public string AttachmentsToDelete { get; set; }

        public PrintReportTemplateEditModel()
        {}
        public PrintReportTemplateEditModel(PrintReportTemplate prt) : base(prt)
        {}

        public static PrintReportTemplateEditModel GetById(int id)
        {
            // The view gets a fresh AttachmentsModel for new uploads and the template's current
            // documents for display.
            return new PrintReportTemplateEditModel(PrintReportTemplate.GetById(id))
            {
                Attachments = new AttachmentsModel(),
                AttachmentList = tDocument.GetByTicketPrintReportTemplate(id)
            };
        }

        public void Execute()
        {
            using (var scope = ConnectionScope.Get())
            {
                scope.BeginTransaction();                

                // Only the name and description are copied onto the reloaded row, together with
                // the current time and person. If no template is found, the attachment steps below
                // still run for this id.
                var prt = PrintReportTemplate.GetById(id);
                if(prt != null)
                {
                    prt.Name = Name;
                    prt.Description = Description;
                    prt.LastModified = System.DateTime.UtcNow;
                    prt.LastModifiedByPersonId = PersonPrincipal.CurrentPersonId;
                    scope.Connection.Update(prt, scope.Transaction);
                }

                if(AttachmentsToDelete != null)
                {
                    var templateDocuments = tDocument.GetByTicketPrintReportTemplate(id).ToList();
                    // Each entry is parsed, non-numeric entries are skipped, and a document is
                    // removed only if it belongs to this template. For example, "12,abc,40" with
                    // only document 12 attached removes just 12.
                    foreach (var idasstr in AttachmentsToDelete.Split(new char[] { ',' }))
                    {
                        if (int.TryParse(idasstr, out int tDocumentId) && templateDocuments.Any(d => d.iDocumentId == tDocumentId))
                        {
                            tDocument.Get(tDocumentId).Remove();
                        }
                    }
                }

                if(Attachments != null)
                {
                    // Every file uploaded under this UniqueUploadId is saved as a PrintTemplate
                    // attachment of this template's id.
                    var storedDocuments = DocumentsStore.DocumentsStore.GetStore().GetFiles(Attachments.UniqueUploadId);
                    foreach (var guid in storedDocuments.Keys)
                    {
                        storedDocuments[guid].SaveAttachments(tAct.HtmlObjectType.PrintTemplate, id);                        
                    }
                }

                scope.CommitTransaction();
            }
        }

        public void Validate(ModelStateDictionary modelState)
        {
            if(IsAnotherTemplateUsingMyName())
            {
                modelState.AddModelError("Name", Localization.TemplateNameAlreadyUsed);
            }

            int numberOfHeaders = 0;
            int numberOfBodys = 0;
            int numberOfFooters = 0;

            // Counts cover both pending uploads and existing attachments not marked for deletion.
            var storedDocuments = DocumentsStore.DocumentsStore.GetStore().GetFiles(Attachments.UniqueUploadId);
            foreach (var guid in storedDocuments.Keys)
            {
                PrintReportTemplate.CountRequiredFiles(storedDocuments[guid].sDocument, ref numberOfHeaders, ref numberOfBodys, ref numberOfFooters);
            }

            foreach(var a in getExistingNotRemovedAttachements())
                PrintReportTemplate.CountRequiredFiles(a.sDocument, ref numberOfHeaders, ref numberOfBodys, ref numberOfFooters);

            // Exactly two combinations pass: one header, one body and one footer, or a single body
            // alone. For example, one header and one body with no footer adds the error, and
            // adding a new body without deleting the old one gives two bodies and fails.
            if(!(numberOfHeaders == 1 && numberOfBodys == 1 && numberOfFooters == 1) && 
                !(numberOfHeaders == 0 && numberOfBodys == 1 && numberOfFooters == 0))
            {
                modelState.AddModelError("Attachments", Localization.UploadAllRequiredFiles);
            }
        }

        public void ReloadAttachmentsList()
        {
            AttachmentList = getExistingNotRemovedAttachements();
        }

        /// <summary>
        /// Entries are compared as exact strings with each document id's ToString, so an entry
        /// written as " 40" does not hide document 40 here. The Where filter is lazy and is applied
        /// when the result is enumerated.
        /// </summary>
        private IEnumerable<tDocument> getExistingNotRemovedAttachements()
        {
            IEnumerable<tDocument> attachments = tDocument.GetByTicketPrintReportTemplate(id);
            if (!string.IsNullOrEmpty(AttachmentsToDelete))
            {
                var deletedIds = AttachmentsToDelete.Split(new char[] { ',' });
                attachments = attachments.Where(d => !deletedIds.Contains(d.iDocumentId.ToString()));
            }
            return attachments;
        }
    }
}
