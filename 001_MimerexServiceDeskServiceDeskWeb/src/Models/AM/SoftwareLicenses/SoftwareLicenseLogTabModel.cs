/*
 * Builds the log tab model for one licence, with a log grid keyed by the licence id.
 */
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Detail;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.AM.SoftwareLicenses
{
    public class SoftwareLicenseLogTabModel : DetailBaseTabDetailModel
    {
        public const string TabName = "log";

        public SoftwareLicenseModel SoftwareLicenseDetail { get; set; }
        public SoftwareLicenseDetailLogGrid Grid { get; set; }


        public SoftwareLicenseLogTabModel(SoftwareLicenseModel model)
        {
            Path = "~/Views/AM/SoftwareLicense/Detail/_Log.cshtml";
            SoftwareLicenseDetail = model;
            // Only the licence id is passed to the grid.
            Grid = new SoftwareLicenseDetailLogGrid(model.Id);
        }
    }
}
