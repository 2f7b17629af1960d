/*
 * Tab model for the general tab, which renders the _General partial view using the already loaded
 * ProductModel passed in.
 */
using Mimerex.API.Common.Model.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Detail;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.AM.Product
{
    public class ProductGeneralTabModel : DetailBaseTabDetailModel
    {
        public const string TabName = "general";

        public ProductModel Product { get; set; }

        public ProductGeneralTabModel(ProductModel product)
        {
            this.Path = "~/Views/AM/Product/Detail/_General.cshtml";
            this.Product = product;
        }
    }
}
