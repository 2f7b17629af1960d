/*
 * Drives a document detail page. LoadDetail loads the document once into an
 * AMDocumentDetailInfoModel, has the header model build the tab list and choose the active tab,
 * then creates the model for that tab. The repositories are kept in properties so that
 * LoadTabDetail, which runs after ActiveTab is set, can pass them on to the attachments tab.
 */
using Mimerex.API.AM.Repository;
using Mimerex.API.Common.Repository;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Detail;
using System.Net;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.AM.AMDocuments
{
	public class AMDocumentDetailContentModel : DetailBaseContentModel
	{
		public AMDocumentDetailInfoModel AMDocumentDetail { get; set; }

        private IDocumentRepository DocumentRepository { get; set; }

        private IObjectPropertyRepository PropertyRepository { get; set; }

        /// <summary>
        /// The parameterless constructor leaves every property unset, so LoadDetail must run before
        /// LoadTabDetail.
        /// </summary>
        public AMDocumentDetailContentModel() { }

        public void LoadDetail(int id, string tab, IDocumentRepository documentRepository, IObjectPropertyRepository propertyRepository)
		{
            Id = id;
            DocumentRepository = documentRepository;
            PropertyRepository = propertyRepository;
            AMDocumentDetail = new AMDocumentDetailInfoModel(id, documentRepository, propertyRepository, false);
            var headerModel = new AMDocumentHeaderDetailModel(documentRepository, propertyRepository);
            // Passing the already loaded detail means the header does not load the document a
            // second time. The header falls back to general when tab is empty or is not among the
            // tabs it built.
            headerModel.LoadHeader(AMDocumentDetail, tab);
			ActiveTab = headerModel.ActiveTab;
            TabDetail = LoadTabDetail();
        }

        public override DetailBaseTabDetailModel LoadTabDetail()
        {
            switch (ActiveTab)
            {
                case "general":
                    return new AMDocumentGeneralTabModel(AMDocumentDetail);
                case "attachments":
                    return new AMDocumentAttachmentsTabModel(AMDocumentDetail, DocumentRepository, PropertyRepository);
                case "objects":
                    return new AMDocumentObjectsTabModel(AMDocumentDetail);
                case "licenses":
                    return new AMDocumentLicensesTabModel(AMDocumentDetail);
                // Any ActiveTab value other than the four tab names is rejected as a 400 Bad
                // Request.
                default:
                    throw new CustomHttpException(System.Net.HttpStatusCode.BadRequest);
            }
        }
    }
}
