/*
 * Builds the related-licences tab model for one licence. It holds a grid keyed by the licence id
 * and the user's manage permission.
 */
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Detail;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.AM.SoftwareLicenses
{
    public class SoftwareLicenseRelatedLicensesTabModel : DetailBaseTabDetailModel
    {
        public const string TabName = "relatedLicenses";

        public SoftwareLicenseModel SoftwareLicenseDetail { get; set; }
        public SoftwareLicenseDetailRelatedLicensesGrid Grid { get; set; }
        public bool CanModify { get; set; }


        public SoftwareLicenseRelatedLicensesTabModel(SoftwareLicenseModel model)
        {
            Path = "~/Views/AM/SoftwareLicense/Detail/_RelatedLicenses.cshtml";
            SoftwareLicenseDetail = model;
            Grid = new SoftwareLicenseDetailRelatedLicensesGrid(model.Id);

            // The same check is used by the assignment, attachments and products tabs.
            CanModify = API.AM.License.CanUserManage(model.Id);
        }
    }
}
