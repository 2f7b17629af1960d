/*
 * Builds the view model for a licence's general tab. It holds the licence and a flag, taken from
 * the licence service, that decides whether the organization field is shown.
 */
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Detail;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Service.AM;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Service.AM.Implementation;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.AM.SoftwareLicenses
{
    public class SoftwareLicenseGeneralTabModel : DetailBaseTabDetailModel
    {
        public const string TabName = "general";

        public SoftwareLicenseModel SoftwareLicense { get; set; }
        public bool ShowOrganizationField { get; set; }

        private ISoftwareLicenseService softwareLicenseService = new SoftwareLicenseService();


        public SoftwareLicenseGeneralTabModel(SoftwareLicenseModel model)
        {
            Path = "~/Views/AM/SoftwareLicense/Detail/_General.cshtml";
            SoftwareLicense = model;

            // The flag comes from the service alone and does not depend on the licence passed in.
            ShowOrganizationField = softwareLicenseService.ShowOrganizationField();
        }
    }
}
