/*
 * Builds the attachments tab of a document detail page. It points at the attachments partial view
 * and keeps the shared document detail model. It loads the attachments already stored for the
 * document, mapped to tDocument, and adds an empty AttachmentsModel.
 */
using Mimerex.API.AM.Repository;
using Mimerex.API.Common.Repository;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Detail;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Service.AM;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Service.AM.Implementation;
using System.Collections.Generic;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.AM.AMDocuments
{
    public class AMDocumentAttachmentsTabModel : DetailBaseTabDetailModel
    {
        private IAMDocumentService documentService;

        public const string TabName = "attachments";
        public AMDocumentDetailInfoModel AMDocumentDetail { get; set; }
        public IEnumerable<tDocument> SavedAttachments { get; set; }
        public AttachmentsModel Attachments { get; set; }

        public AMDocumentAttachmentsTabModel(AMDocumentDetailInfoModel model, IDocumentRepository documentRepository, IObjectPropertyRepository propertyRepository)
		{
			Path = "~/Views/AM/Document/Detail/_Attachments.cshtml";
			AMDocumentDetail = model;

            // A service is created for each tab instance, from the repositories the caller passes
            // in.
            documentService = new AMDocumentService(documentRepository, propertyRepository);
            var mapper = AutoMapperConfig.Configuration.CreateMapper();
            // Attachments are fetched by model.Document.id, so the detail model must already hold
            // a loaded Document. The AutoMapper configuration turns the service result into
            // tDocument items for the view.
            SavedAttachments = mapper.Map<IEnumerable<tDocument>>(documentService.GetAttachmentsById(model.Document.id));
            Attachments = new AttachmentsModel();
        }
	}
}
