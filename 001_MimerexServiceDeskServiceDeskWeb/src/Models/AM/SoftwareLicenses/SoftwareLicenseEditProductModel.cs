/*
 * Loads the notes of one product linked to a software license so they can be edited. The
 * two-argument constructor fetches the license and compares its product id with the requested one.
 * For the primary product the notes come from the license record; otherwise they come from the
 * linked product that the license service returns.
 */
using Mimerex.ServiceDesk.ServiceDeskWebApp.Service.AM;
using ISoftwareLicenseService = Mimerex.ServiceDesk.ServiceDeskWebApp.Service.AM.ISoftwareLicenseService;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.AM.SoftwareLicenses
{
    public class SoftwareLicenseEditProductModel
    {
        /// <summary>
        /// Each instance creates its own service, including one built with the parameterless
        /// constructor, which loads nothing.
        /// </summary>
        private readonly ISoftwareLicenseService licenseService
            = new Service.AM.Implementation.SoftwareLicenseService();

        public SoftwareLicenseEditProductModel()
        {

        }
        public SoftwareLicenseEditProductModel(int licenseId, int productId)
        {
            SoftwareLicenseId = licenseId;
            ProductId = productId;
            var license = Mimerex.API.AM.License.GetById(licenseId);
            // The primary product is the one stored on the license record itself, matched by id.
            IsPrimaryProduct = license.lintProductId == productId;
            if (IsPrimaryProduct)
            {
                Notes = license.ProductNotes;
            }
            else
            {
                var product = licenseService.GetLinkedProduct(licenseId, productId);
                // Notes stay null when the service finds no linked product for this license and
                // product pair.
                Notes = product?.Desc;
            }
        }

        public int SoftwareLicenseId { get; set; }

        public int ProductId { get; set; }

        public string Notes { get; set; }

        public bool IsPrimaryProduct { get; set; }
    }
}
