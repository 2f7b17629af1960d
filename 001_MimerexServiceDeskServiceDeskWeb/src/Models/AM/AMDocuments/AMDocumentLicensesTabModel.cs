/*
 * Builds the licenses tab. It points at the licenses partial view, keeps the shared detail model,
 * and creates a license grid for the document's id, which the grid uses to filter its query.
 */
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Detail;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.AM.AMDocuments
{
	public class AMDocumentLicensesTabModel : DetailBaseTabDetailModel
	{
		public const string TabName = "licenses";
		public AMDocumentDetailInfoModel AMDocumentDetail { get; set; }
        public AMDocumentDetailLicensesGrid Grid { get; set; }

        public AMDocumentLicensesTabModel(AMDocumentDetailInfoModel model)
		{
			Path = "~/Views/AM/Document/Detail/_Licenses.cshtml";
			AMDocumentDetail = model;
            this.Grid = new AMDocumentDetailLicensesGrid(model.Document.id);
        }
	}
}
