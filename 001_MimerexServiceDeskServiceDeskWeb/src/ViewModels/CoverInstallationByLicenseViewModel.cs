/*
 * Describes how one product's installation on a computer is covered by a license, preset from
 * stored data. The constructor looks up the product, then asks the license service for a suggested
 * license, then checks for a shared license and finally for a special installation. Each later
 * match overrides Mode, so Trial wins over Share and Share over Assign. The suggested-license
 * fields are filled even when another mode ends up chosen.
 */
using System.Linq;
using System.Web;
using Mimerex.API;
using Mimerex.API.AM;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Service.AM;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Service.AM.Implementation;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.ViewModels
{
    public class CoverInstallationByLicenseViewModel
    {
        public int? ProductId { get; set; }

        public string ProductName { get; set; }

        public CoverInstallationMode Mode { get; set; }

        public int? PickerLicenseId { get; set; }

        // Assign.
        public int? AssignLicenseId { get; set; }
        public int? AssignLicenseItemId { get; set; }
        public string AssignLicenseName { get; set; }

        // Share.
        public int? ShareLicenseObjectId { get; set; }
        public string ShareLicenseNote { get; set; }

        public string SpecialProductNote { get; set; }

        public CustomDateTimeModel SpecialProductValidUntil { get; set; }

        public string SpecialProductValidUntilString { get; set; }

        public CoverInstallationByLicenseViewModel()
        {

        }

        /// <summary>
        /// computerId is passed unchanged to every lookup, with 0 as the default. A productId of 0
        /// or less, or an unknown product, leaves Mode as Assign with only ProductId set.
        /// </summary>
        public CoverInstallationByLicenseViewModel(int productId, int computerId = 0)
        {
            Mode = CoverInstallationMode.Assign;
            ProductId = productId;
            if (productId > 0)
            {
                var product = Product.GetById(productId);
                if (product != null)
                {
                    ProductName = product.FullName;

                    ISoftwareLicenseService licenseService = new SoftwareLicenseService();

                    // Only the first suggestion is used; an empty result leaves the three Assign
                    // fields null.
                    var licData = (licenseService).SuggestLicenseForProduct(null, productId, computerId);
                    if (licData.Any())
                    {
                        AssignLicenseId = licData.First().Id;
                        AssignLicenseItemId = licData.First().ItemId;
                        AssignLicenseName = licData.First().Name;
                    }

                    var shareLicense = License.GetShared(productId, computerId);
                    if (shareLicense != null)
                    {
                        Mode = CoverInstallationMode.Share;
                        ShareLicenseObjectId = shareLicense.LicNodeId;
                        ShareLicenseNote = shareLicense.txtDesc;
                    }

                    var specialLicense = Installation.GetSpecial(productId, computerId);
                    if(specialLicense != null)
                    {
                        Mode = CoverInstallationMode.Trial;
                        SpecialProductNote = specialLicense.txtDesc;
                        // The valid-until date is wrapped for display with timezone conversion
                        // turned off, so it is shown as stored.
                        SpecialProductValidUntil = new CustomDateTimeModel(specialLicense.ValidUntil, true, true);
                        SpecialProductValidUntil.NoTimezoneConversion = true;
                    }
                }
            }
        }
    }

}
