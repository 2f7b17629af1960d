/*
 * Builds the product detail content from an id string that may hold one or several product ids. It
 * loads the single product, lets ProductHeaderDetailModel decide the active tab, then creates the
 * matching tab model. LoadDetail must run before LoadTabDetail, because the switch reads
 * ActiveTab, Id, Ids and Product set there.
 */
using Mimerex.API.Utils;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Detail;
using System.Collections.Generic;
using System.Linq;
using System.Net;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.AM.Product
{
    public class ProductDetailContentModel : DetailBaseContentModel
    {
        public string Ids { get; set; }

        public int? FilteredOrganizationId { get; set; }

        public string FilteredCostCenter { get; set; }

        public ProductModel Product { get; set; }

        public void LoadDetail(string ids, string tab, int? filteredOrganizationId = null, string filteredCostCenter = null)
        {
            List<int> intIds = ids.ToIntList();

            // With several ids, Id becomes 0 and Product stays unloaded; with exactly one, that
            // product is loaded. An empty list makes First throw InvalidOperationException.
            if (intIds?.Count > 1)
            {
                Id = 0;
            }
            else
            {
                Id = intIds.First();
                Product = new ProductModel(Id).Load();
            }

            Ids = ids;
            FilteredOrganizationId = filteredOrganizationId;
            FilteredCostCenter = filteredCostCenter;

            // header needs active tab
            ProductHeaderDetailModel headerModel = new ProductHeaderDetailModel();
            headerModel.LoadHeader(ids, tab, Product);
            // The header falls back to "objects" for an unknown or missing tab, so ActiveTab
            // always names a tab the header offers.
            ActiveTab = headerModel.ActiveTab;

            TabDetail = LoadTabDetail();
        }

        /// <summary>
        /// With several ids only the objects tab exists, so the general and components tabs, which
        /// need a single Product or Id, are reached only for one product. Any other name is
        /// rejected with 400 Bad Request.
        /// </summary>
        public override DetailBaseTabDetailModel LoadTabDetail()
        {
            switch (ActiveTab)
            {
                case ProductGeneralTabModel.TabName:
                    return new ProductGeneralTabModel(Product);
                case ProductObjectsTabModel.TabName:
                    return new ProductObjectsTabModel(Id, Ids, FilteredOrganizationId, FilteredCostCenter);
                case ProductComponentsTabModel.TabName:
                    return new ProductComponentsTabModel(Id);
                default:
                    throw new CustomHttpException(HttpStatusCode.BadRequest);
            }
        }
    }
}
