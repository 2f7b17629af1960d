/*
 * Builds the outer model of a document detail page. It sets a fixed empty-detail icon and text,
 * the document type and the requested tab. When an id is given, it also loads a display name
 * through the document service.
 */
using Mimerex.API.AM.Repository;
using Mimerex.API.Common.Repository;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Detail;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Service.AM.Implementation;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.AM.AMDocuments
{
	public class AMDocumentDetailModel : DetailBaseModel
	{
        private Service.AM.IAMDocumentService documentService;

        public AMDocumentDetailModel(int? id, string tab, IDocumentRepository documentRepository, IObjectPropertyRepository propertyRepository)
		{
			Id = id.ToString();
			EmptyDetailIconName = "TextDocument";
            documentService = new AMDocumentService(documentRepository, propertyRepository);

            EmptyDetailText = Localization.ChooseObjectYouWantToWorkWith;
			Type = Detail.DetailType.Document;
			Tab = tab;
            // With no id, Id is an empty string and no lookup runs. Otherwise the name joins
            // IdNumber and Name with one space, so 12 and Contract give "12 Contract".
            if (id.HasValue)
            {
                var doc = documentService.GetById(id.Value);
                Name = doc.IdNumber + " " + doc.Name;
            }
            else
            {
                Name = "";
            }
        }
	}
}
