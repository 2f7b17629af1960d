/*
 * Builds the product detail tab bar and the page model for the product detail. LoadHeader parses
 * the ids, fills Id or Ids, creates the header, builds the tabs and then picks the active one.
 * This order matters because LoadTabs reads Id and Ids, and SetActiveTab reads Tabs.
 * ProductDetailModel resolves a single numeric id to a display name.
 */
using System.Collections.Generic;
using System.Linq;
using System.Web.Mvc;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Detail;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Service.AM;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Service.AM.Implementation;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;
using static Mimerex.API.SD.Act;
using Mimerex.API.Utils;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.AM.Product
{
    public class ProductHeaderDetailModel : DetailBaseHeaderModel
    {
        private readonly IProductService productService;

        public ProductHeaderDetailModel()
        {
            productService = new ProductService();
        }

        public string Ids { get; set; }

        public void LoadHeader(string id, string tab, ProductModel product)
        {
            List<int> intIds = id.ToIntList();

            // Ids is set only when there are several ids, and LoadTabs relies on that to leave out
            // the single-product tabs.
            if (intIds?.Count > 1)
            {
                Id = 0;
                Ids = id;
            }
            else
            {
                Id = intIds.First();
            }
            Header = new ProductDetailHeaderModel(id, product);
            Tabs = LoadTabs();
            SetActiveTab(tab);
        }

        private void SetActiveTab(string tab)
        {
            // An empty or unknown tab falls back to "objects", which is always the first tab. Map
            // then marks only the tab with the matching name as active.
            ActiveTab = (!string.IsNullOrEmpty(tab) && Tabs.Any(t => t.Name == tab)) ? tab : "objects";
            Tabs.Map(t => t.Active = t.Name == ActiveTab);
        }

        public override List<DetailBaseTabModel> LoadTabs()
        {
            DetailBaseTabModel objectsTab = new DetailBaseTabModel("objects", Localization.Objects, GetURl(Id, "objects"), TicketLogMode.None);
            var result = new List<DetailBaseTabModel> { objectsTab };

            if (string.IsNullOrEmpty(Ids))
            {
                result.Add(new DetailBaseTabModel("general", Localization.General, GetURl(Id, "general"), TicketLogMode.None));
                // The tab count is the package component count that the product service reports
                // for Id.
                result.Add(new DetailBaseTabModel("components", Localization.PackageComponents, GetURl(Id, "components"), TicketLogMode.None) { TabCount = productService.GetProductPackageComponentsCount(Id) });
            }

            return result;
        }

        /// <summary>
        /// Builds a relative URL to Product/Index carrying id and tab; it needs a current
        /// HttpContext.
        /// </summary>
        public string GetURl(int id, string tab)
        {
            return new System.Web.Mvc.UrlHelper(System.Web.HttpContext.Current.Request.RequestContext).Action("Index", "Product", new { id, tab });
        }
    }

    public class ProductDetailModel : DetailBaseModel
    {
        public ProductDetailModel(string id, string tab)
        {
            this.Id = id;
            this.EmptyDetailIconName = "TextDocument";
            this.EmptyDetailText = Localization.ChooseObjectYouWantToWorkWith;
            this.Type = DetailType.Product;
            this.Tab = tab;
            // Only a single numeric id gets a name. A numeric id with no product throws
            // KeyNotFoundException, and a non-numeric string, such as one listing several ids,
            // leaves Name unset.
            if (int.TryParse(id, out int i))
            {
                Mimerex.API.Common.Model.Database.tblProduct product = Mimerex.API.AM.Product.GetById(i) ?? throw new KeyNotFoundException();
                Name = $"{product?.FullName} - {Localization.Product}";
            }
        }
    }
}
