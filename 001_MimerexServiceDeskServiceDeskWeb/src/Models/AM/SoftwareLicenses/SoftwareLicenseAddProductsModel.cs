/*
 * Holds the input for adding products to one software license: the license id, a products string,
 * notes and a product grid. The id constructor sets the license and creates an empty grid.
 */
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Attributes;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.SWProfiles;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.AM.SoftwareLicenses
{
    public class SoftwareLicenseAddProductsModel
    {
        public int SoftwareLicenseId { get; set; }

        public string Products{ get; set; }

        public string Notes { get; set; }

        public AddProductModel Grid { get; set; }

        /// <summary>
        /// The parameterless constructor sets nothing, so Grid stays null and SoftwareLicenseId
        /// stays 0.
        /// </summary>
        public SoftwareLicenseAddProductsModel()
        {
        }

        public SoftwareLicenseAddProductsModel(int id)
        {
            SoftwareLicenseId = id;
            Grid = new AddProductModel();
        }
    }
}
