/*
 * Builds the view model for one licence's attachments tab. It holds the licence, a grid keyed by
 * the licence id, and two flags computed when the model is built.
 */
using Mimerex.ServiceDesk.ServiceDeskWebApp.Controllers.AM;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Detail;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.AM.SoftwareLicenses
{
    public class SoftwareLicenseAttachmentsTabModel : DetailBaseTabDetailModel
    {
        public const string TabName = "attachments";

        public SoftwareLicenseModel SoftwareLicense { get; set; }
        public SoftwareLicenseDetailAttachmentsGrid Grid { get; set; }

        public bool HasAnyDocumentFolderChangePermission { get; set; }
        public bool CanModify { get; set; }


        public SoftwareLicenseAttachmentsTabModel(SoftwareLicenseModel model)
        {
            Path = "~/Views/AM/SoftwareLicense/Detail/_Attachments.cshtml";
            SoftwareLicense = model;
            Grid = new SoftwareLicenseDetailAttachmentsGrid(model.Id);

            // Despite the property's name, the value comes from whether the user can read any
            // document folder.
            HasAnyDocumentFolderChangePermission = AMDocumentsController.UserCanReadAnyDocumentFolder();
            CanModify = API.AM.License.CanUserManage(model.Id);
        }
    }
}
