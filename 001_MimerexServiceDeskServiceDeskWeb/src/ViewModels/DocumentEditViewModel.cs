/*
 * Backs the document edit form. The constructor reads a comma-separated id string: exactly one id
 * loads that document's fields, no ids give a new document dated today, and several ids keep only
 * the raw string. It then builds the document type and folder dropdowns, which mark the entry
 * matching Type or DocumentFolder as selected. GetFromViewModel maps the bound values into an
 * AMDocumentsEditModel and adds uploaded attachments and temporary links. GetLicenseInitialValues
 * turns the Licenses id string into suggest-box entries.
 */
using Mimerex.API.AM.Repository;
using Mimerex.API.Common.Repository;
using Mimerex.API.Utils;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.AM.AMDocuments;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.AM.Objects;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Service.AM;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Service.AM.Implementation;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Web.Mvc;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.ViewModels
{
    public class DocumentEditViewModel
    {
        public DocumentEditViewModel() { }

        public DocumentEditViewModel(string ids, IDocumentRepository documentRepository, IObjectPropertyRepository propertyRepository)
        {
            // The id count picks one of the three branches below; for example "7" loads document
            // 7, while "7,9" keeps the string and leaves every other field at its default.
            var intIds = ids.ToIntList(',');
            if (intIds.Count() == 1)
            {
                var document = new AMDocumentService(documentRepository, propertyRepository).GetById(intIds.First());
                Ids = document.id.ToString();
                Type = document.lintDocumentKindId;
                Name = document.Name;
                IdNumber = document.IdNumber;
                ExternalIdNumber = document.txtIdNumber2;
                Issued = new CustomDateTimeModel(document.IssuedDate, showOnlyDate: true);
                Vendor = document.lintResellerCompanyId;
                DocumentFolder = document.DocumentFolderId;
                Notes = document.txtMemo;
                // True only when the stored confirm type equals Paper; any other value, such as
                // Web, gives false.
                SignedOnPaper = document.TransferConfirmTypeId == (int)ObjectsPrintModel.TransferConfirmType.Paper;
            }
            else if (!intIds.Any())
            {
                // A new document starts with the current date, passed through the current person's
                // ConvertLocalDateToUtc and wrapped as a date-only value.
                Issued = new CustomDateTimeModel(PersonPrincipal.Current.LocalIdentity.Details.ConvertLocalDateToUtc(DateTime.Now), showOnlyDate: true);
            }
            else
            {
                Ids = ids;
            }

            // These run after the branches above, so the selected flags compare against the Type
            // and DocumentFolder just loaded; for zero or several ids both stay 0.
            TypeList = GetTypeList(documentRepository, propertyRepository);
            DocumentFolderList = GetDocumentFolderList();
            Attachments = new AttachmentsModel();
        }

        public string Ids { get; set; }

        public int Type { get; set; }
        public IEnumerable<DocumentTypeListItem> TypeList { get; set; }

        public string Name { get; set; }

        public string IdNumber { get; set; }

        public bool IsIdNumberGenerated { get; set; }

        public string ExternalIdNumber { get; set; }

        public CustomDateTimeModel Issued { get; set; }

        public int? Vendor { get; set; }

        public int DocumentFolder { get; set; }
        public IEnumerable<SelectListItem> DocumentFolderList { get; set; }

        public string Notes { get; set; }

        public bool SignedOnPaper { get; set; }

        [Display(Name = "Attachments", ResourceType = typeof(Localization))]
        public AttachmentsModel Attachments { get; set; }

        public string LinksTemporary { get; set; }

        public string Objects { get; set; }

        public string Licenses { get; set; }

        public int? LicenseId { get; set; }

        public bool IsPopup { get; set; }

        public List<Mimerex.ServiceDesk.ServiceDeskWebApp.Models.AM.Licenses.SuggestLicenseModel> InitialLicenses { get; set; } = new List<Mimerex.ServiceDesk.ServiceDeskWebApp.Models.AM.Licenses.SuggestLicenseModel>();

        public IEnumerable<DocumentTypeListItem> GetTypeList(IDocumentRepository documentRepository, IObjectPropertyRepository propertyRepository)
        {
            var documentService = new AMDocumentService(documentRepository, propertyRepository);
            // Ticket documents are never offered as a type here. The Where, Select and OrderBy
            // steps are deferred, so Selected is compared with Type when the list is enumerated,
            // not when this method returns.
            var typeList = documentService
                .GetDocumentTypes()
                .Where(s => s.Id != (int)AMDocumentsTypeModel.DocumentTypes.Ticket)
                .Select(s => new DocumentTypeListItem
                {
                    Value = s.Id.ToString(),
                    Text = s.Name,
                    Selected = (s.Id == this.Type),
                    HasNumberSequence = s.HasNumberSequence
                })
                .OrderBy(s => s.Text);

            return typeList;
        }

        public IEnumerable<SelectListItem> GetDocumentFolderList()
        {
            // Lists the folders the service returns for the current person with the All filter,
            // sorted by name, and marks the one equal to DocumentFolder; like the type list, this
            // is a deferred query.
            var folders = new PrintReportTemplatesService()
                .GetDocumentFolderListForPerson(PersonPrincipal.CurrentPersonId, DocumentsViewModel.DocumentFolders.All)
                .Select(s =>
                new SelectListItem
                {
                    Value = s.id.ToString(),
                    Text = s.Name,
                    Selected = s.id == this.DocumentFolder
                }).OrderBy(s => s.Text);

            return folders;
        }

        public IEnumerable<Models.AM.Licenses.SuggestLicenseModel> GetLicenseInitialValues()
        {
            var ret = new List<Models.AM.Licenses.SuggestLicenseModel>();
            // Licenses holds comma-separated license ids; each one costs a license lookup and a
            // product lookup.
            var ids = Licenses.ToIntList(',');
            foreach (var id in ids)
            {
                var license = Mimerex.API.AM.License.GetById(id);
                var product = Mimerex.API.AM.Product.GetById(license.lintProductId);
                // A license with no count is shown with 0.
                ret.Add(new Models.AM.Licenses.SuggestLicenseModel(license.intLicHistId, license.txtLicName, "SSLCertificate", product.txtName, license.LicenseCount ?? 0, 0, license.dteDate, null, null));
            }
            return ret;
        }

        public AMDocumentsEditModel GetFromViewModel()
        {
            // AutoMapper copies the same-named properties; Issued is unwrapped by the profile
            // below.
            var ret = AutoMapperConfig.Configuration.CreateMapper().Map<AMDocumentsEditModel>(this);
            // Files uploaded under this form's UniqueUploadId are fetched from the document store
            // and wrapped as API attachment models.
            var attachments = Models.DocumentsStore.DocumentsStore.GetStore().ToApiAttachments(this.Attachments.UniqueUploadId);
            ret.AttachmentsList = attachments.Select(Orig => new API.Common.Model.AttachmentModel(Orig)).ToList();
            if (!string.IsNullOrEmpty(this.LinksTemporary))
            {
                // Empty pieces are skipped, so "a,,b" adds two link attachments after the uploaded
                // files, each under a new random Guid.
                var links = this.LinksTemporary.Split(',');
                var attachmentsList = ret.AttachmentsList.ToList();
                foreach (var link in links)
                {
                    if (!string.IsNullOrEmpty(link))
                        attachmentsList.Add(new API.Common.Model.AttachmentModel(new Models.AM.AMDocuments.LinksModel(link, Guid.NewGuid()) as API.Common.Model.IAttachment));
                }
                ret.AttachmentsList = attachmentsList;
            }
            return ret;
        }

        private class AutoMapperProfile : AutoMapper.Profile
        {
            public AutoMapperProfile()
            {
                // Issued is a CustomDateTimeModel on the form; only its Value reaches the edit
                // model.
                CreateMap<DocumentEditViewModel, AMDocumentsEditModel>()
                    .ForMember(dest => dest.Issued, m => m.MapFrom(src => src.Issued.Value));
            }
        }
    }

    /// <summary>
    /// A dropdown entry shaped like SelectListItem, plus the HasNumberSequence flag copied from the
    /// document type.
    /// </summary>
    public class DocumentTypeListItem
    {
        public DocumentTypeListItem() { }

        public string Value { get; set; }

        public string Text { get; set; }

        public bool Selected { get; set; }

        public bool HasNumberSequence { get; set; }
    }
}
