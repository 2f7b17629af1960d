/*
 * Builds the view model for a licence's products tab. It holds the licence, a products grid keyed
 * by its id, and whether the current user may manage that licence.
 */
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Detail;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Service.AM;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Service.AM.Implementation;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.AM.SoftwareLicenses
{
    public class SoftwareLicenseProductsTabModel : DetailBaseTabDetailModel
    {
        public const string TabName = "products";

        public SoftwareLicenseModel SoftwareLicenseDetail { get; set; }
        public SoftwareLicenseDetailProductsGrid Grid { get; set; }
        public bool CanModify { get; set; }

        private ISoftwareLicenseService softwareLicenseService = new SoftwareLicenseService();

        public SoftwareLicenseProductsTabModel(SoftwareLicenseModel model)
        {
            Path = "~/Views/AM/SoftwareLicense/Detail/_Products.cshtml";
            SoftwareLicenseDetail = model;
            Grid = new SoftwareLicenseDetailProductsGrid(model.Id);
            // The edit permission is computed once per model, from the licence id only.
            CanModify = API.AM.License.CanUserManage(model.Id);
        }
    }
}
