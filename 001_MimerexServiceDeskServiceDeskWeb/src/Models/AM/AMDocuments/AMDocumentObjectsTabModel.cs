/*
 * Builds the objects tab. It points at the objects partial view, keeps the shared detail model,
 * and creates an AMDocumentDetailObjectsGrid for the document's id.
 */
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Detail;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.AM.AMDocuments
{
	public class AMDocumentObjectsTabModel : DetailBaseTabDetailModel
	{
		public const string TabName = "objects";
		public AMDocumentDetailInfoModel AMDocumentDetail { get; set; }
        public AMDocumentDetailObjectsGrid Grid { get; set; }

		public AMDocumentObjectsTabModel(AMDocumentDetailInfoModel model)
		{
			Path = "~/Views/AM/Document/Detail/_Objects.cshtml";
			AMDocumentDetail = model;
            this.Grid = new AMDocumentDetailObjectsGrid(model.Document.id);
		}
	}
}
