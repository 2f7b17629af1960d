/*
 * Holds the data for a product's components tab: the product id, whether the product is certified,
 * and whether the current person may modify any licenses. It also holds the partial view path and
 * a components grid built for the same product id.
 */
using Mimerex.API.Common.Model.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Detail;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.AM.Product
{
    public class ProductComponentsTabModel : DetailBaseTabDetailModel
    {
        public ProductComponentsTabModel(int productId)
        {
            this.ProductId = productId;
            this.IsCertifiedByMIMEREX = Mimerex.API.AM.Product.IsCertifiedByMIMEREX(productId);
            this.CanModify = PersonPrincipal.CurrentPerson.UserCanModifyAnyLicenses();

            this.Path = "~/Views/AM/Product/Detail/_Components.cshtml";
            this.Grid = new ProductComponentsTabGrid(productId);
        }

        /// <summary>
        /// Grid model.
        /// </summary>
        public ProductComponentsTabGrid Grid { get; set; }

        public int ProductId { get; set; }

        public bool CanModify { get; set; }

        public bool IsCertifiedByMIMEREX { get; set; }

        /// <summary>
        /// Key that ProductDetailContentModel.LoadTabDetail switches on; it matches the
        /// "components" tab name in the header's tab list.
        /// </summary>
        public const string TabName = "components";
    }
}
