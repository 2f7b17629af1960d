/*
 * Holds the objects tab of the product detail. The grid receives the full id string plus the
 * optional organization and cost-center filters, so it can cover several products. ProductId keeps
 * the single id, which the content model passes as 0 when several are selected.
 */
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Detail;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.AM.Product
{
    public class ProductObjectsTabModel : DetailBaseTabDetailModel
    {
        public const string TabName = "objects";
        /// <summary>
        /// Grid model.
        /// </summary>
        public ProductDetailObjectsTabGrid Grid { get; set; }

        public int ProductId { get; set; }
        
        public bool CanModify { get; set; }

        public ProductObjectsTabModel(int id, string productIds, int? filteredOrganizationId = null, string filteredCostCenter = null)
        {
            this.ProductId = id;
            this.CanModify = PersonPrincipal.CurrentPerson.UserCanModifyAnyLicenses();

            this.Path = "~/Views/AM/Product/Detail/_Objects.cshtml";
            this.Grid = new ProductDetailObjectsTabGrid(productIds, filteredOrganizationId, filteredCostCenter);
        }
    }
}
