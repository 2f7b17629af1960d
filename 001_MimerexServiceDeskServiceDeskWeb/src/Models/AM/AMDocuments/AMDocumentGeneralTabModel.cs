/*
 * Builds the general tab of a document detail, turning ids stored on the document into names for
 * the view. Transfer protocols also get the source and destination people, or node names where no
 * person is found, plus the confirmation type name. Every document gets its folder name and vendor
 * company name. The service fields are created by their initializers, which run before the
 * constructor body that uses them.
 */
using Mimerex.API.Common.Model.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Detail;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Service.AM;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Service.AM.Implementation;
using System.Linq;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.AM.AMDocuments
{
	public class AMDocumentGeneralTabModel : DetailBaseTabDetailModel
	{
		public const string TabName = "general";
		public AMDocumentDetailInfoModel AMDocumentDetail { get; set; }
		public tPerson SourcePerson { get; set; }
		public string SourcePersonNodeName { get; set; }
		public tPerson DestinationPerson { get; set; }
		public string DestinationPersonNodeName { get; set; }
		public string ConfirType { get; set; }
		public string Vendor { get; set; }
        public string DocumentFolderName { get; set; }

        private Service.Common.IPersonService personService = new Service.Common.Implementation.PersonService();
		private Service.AM.IPrintReportTemplatesService prtService = new PrintReportTemplatesService();
		private Service.AM.IObjectService objectService = new ObjectService();
        private Service.AM.IDocumentFolderService documentFolderService = new DocumentFolderService();
        private Service.AM.ICompanyService companyService = new CompanyService();

		public AMDocumentGeneralTabModel(AMDocumentDetailInfoModel model)
		{
			Path = "~/Views/AM/Document/Detail/_General.cshtml";
			AMDocumentDetail = model;

			if (AMDocumentDetail.DocumentType == AMDocumentTypes.TransferProtocol)
			{
				// GetValueOrDefault turns a null node id into 0, and that 0 is still looked up.
				// When no person is found, the node's own name is shown instead.
				SourcePerson = personService.GetByNodeId(model.Document.lintSrcNodeId.GetValueOrDefault());
				if (SourcePerson == null)
					SourcePersonNodeName = objectService.GetNodeName(model.Document.lintSrcNodeId.GetValueOrDefault());

				DestinationPerson = personService.GetByNodeId(model.Document.lintDestNodeId.GetValueOrDefault());
				if (DestinationPerson == null)
					DestinationPersonNodeName = objectService.GetNodeName(model.Document.lintDestNodeId.GetValueOrDefault());

				// The confirmation type id is passed as a string. The first matching entry's name
				// is used, or null if the list is empty.
				ConfirType = prtService.GetTransferConfirmTypeList(AMDocumentDetail.Document.TransferConfirmTypeId.ToString()).FirstOrDefault()?.Name;
			}

            // The null-conditional operator leaves DocumentFolderName and Vendor null, rather than
            // throwing, when the folder or company is not found.
            DocumentFolderName = documentFolderService.GetFolderById(AMDocumentDetail.Document.DocumentFolderId)?.Name;

            Vendor = companyService.GetById(AMDocumentDetail.Document.lintResellerCompanyId.GetValueOrDefault())?.txtName; 
        }
	}
}
