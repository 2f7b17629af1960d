using Mimerex.API.AM.Repository;
using Mimerex.API.Common.Model.Database;
using Mimerex.API.Common.Repository;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Service.AM.Implementation;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.AM.AMDocuments
{
    /// <summary>
    /// One asset management document as its detail page shows it: the document, its kind, its
    /// name (number and name) and what the current person may do with it.
    /// </summary>
    public class AMDocumentDetailInfoModel
    {
        /// <summary>Longest name shown where the name is shortened (the command bar).</summary>
        private const int ShortNameLength = 20;

        public tblDocument Document { get; set; }
        public AMDocumentTypes DocumentType { get; set; }
        public string Name { get; set; }
        /// <summary>The current person's rights on the document (those of its folder).</summary>
        public Database.DocumentFolderRight Rights { get; set; }

        /// <param name="shortName">Cut the name to 20 characters and dots.</param>
        public AMDocumentDetailInfoModel(int id, IDocumentRepository documentRepository, IObjectPropertyRepository propertyRepository, bool shortName)
        {
            var documentService = new AMDocumentService(documentRepository, propertyRepository);
            Document = documentService.GetById(id);
            DocumentType = (AMDocumentTypes)Document.lintDocumentKindId;

            string name = string.IsNullOrEmpty(Document.IdNumber) ? Document.Name : Document.IdNumber + " " + Document.Name;
            Name = shortName && name?.Length > ShortNameLength ? name.Substring(0, ShortNameLength) + Localization.Dots : name;

            int personId = PersonPrincipal.CurrentPersonId;
            Rights = new Database.DocumentFolderRight
            {
                DocumentFolderId = Document.DocumentFolderId,
                PersonId = personId,
                CanRead = documentService.CanRead(id, personId),
                CanModify = documentService.CanModify(id, personId),
                CanDelete = documentService.CanDelete(id, personId)
            };
        }

        /// <summary>Name of the Fabric icon of the document kind.</summary>
        public static string GetTypeIcon(AMDocumentTypes type)
        {
            switch (type)
            {
                case AMDocumentTypes.Invoice:
                    return "Money";
                case AMDocumentTypes.TransferProtocol:
                    return "DocumentApproval";
                case AMDocumentTypes.Certificate:
                    return "Certificate";
                case AMDocumentTypes.LicenseAgreement:
                    return "EntitlementPolicy";
                case AMDocumentTypes.Contract:
                    return "PenWorkspace";
                case AMDocumentTypes.GeneralDocument:
                default:
                    return "TextDocument";
            }
        }

        /// <summary>Name of the document kind in the person's language.</summary>
        public static string GetTypeName(AMDocumentTypes type)
        {
            switch (type)
            {
                case AMDocumentTypes.Invoice:
                    return Localization.Invoice;
                case AMDocumentTypes.TransferProtocol:
                    return Localization.TransferProtocol;
                case AMDocumentTypes.Certificate:
                    return Localization.Certificate;
                case AMDocumentTypes.LicenseAgreement:
                    return Localization.LicenseAgreement;
                case AMDocumentTypes.Contract:
                    return Localization.Contract;
                case AMDocumentTypes.GeneralDocument:
                default:
                    return Localization.Document;
            }
        }
    }
}
