/*
 * Builds the view model for one licence's assignment tab from an already loaded licence model. The
 * constructor points the tab at its partial view and derives a grid, the licence type and an edit
 * flag from that model.
 */
using Mimerex.API.Common.Model.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Detail;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Service.AM;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Service.AM.Implementation;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.AM.SoftwareLicenses
{
    public class SoftwareLicenseAssignmentTabModel : DetailBaseTabDetailModel
    {
        /// <summary>
        /// LoadTabDetail in SoftwareLicenseDetailContentModel compares this value with the active
        /// tab to pick this model.
        /// </summary>
        public const string TabName = "assignment";

        public SoftwareLicenseModel SoftwareLicenseDetail { get; set; }
        public SoftwareLicenseDetailAssignmentGrid Grid { get; set; }
        public bool CanModify { get; set; }
        public tblLicHist.LicenseType LicenseType { get; set; }

        private ISoftwareLicenseService softwareLicenseService = new SoftwareLicenseService();


        public SoftwareLicenseAssignmentTabModel(SoftwareLicenseModel model)
        {
            Path = "~/Views/AM/SoftwareLicense/Detail/_Assignment.cshtml";
            SoftwareLicenseDetail = model;
            // The grid is built from the licence's quantity unit as well as its id.
            Grid = new SoftwareLicenseDetailAssignmentGrid(model.Id, model.QuantityUnitEnum);
            LicenseType = model.LicenseTypeEnum;
            // Checked once, when the model is built.
            CanModify = API.AM.License.CanUserManage(model.Id);
        }
    }
}
