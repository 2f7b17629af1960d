/*
 * Holds the header shown above a product detail. For exactly one id, it copies name, audit,
 * validity, status and publisher from the passed product and builds an absolute URL using the
 * request's scheme. For several ids, it records the count and a tooltip of product names, and for
 * an empty list it sets neither. CanModify and the view path are set in every case.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.Mvc;
using Mimerex.API.Common.Model.Database;
using static Mimerex.API.SD.Act;
using Mimerex.API.Utils;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Detail;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Service.AM;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Service.AM.Implementation;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.AM.Product
{
    public class ProductDetailHeaderModel : DetailBaseHeaderInfoModel
    {
        private readonly IProductService productService;
        public string ProductId { get; set; }
        public string Audit { get; set; }
        public bool Valid { get; set; }
        public string Status { get; set; }
        public int StatusId { get; set; }
        public string Publisher { get; set; }
        public int SelectedCount { get; set; }
        /// <summary>
        /// Can the user modify products, if not we disable the change product state button
        /// </summary>
        public bool CanModify { get; set; }

        public string MultiselectTooltip { get; set; }

        public ProductDetailHeaderModel(string id, ProductModel product)
        {
            productService = new ProductService();

            List<int> intIds = id.ToIntList();
            if (intIds.Any())
            {
                // The product argument must be non-null on this path, and building the URL needs a
                // current HttpContext.
                if (intIds?.Count == 1)
                {
                    Name = product.Name;
                    Audit = product.Audit;
                    Valid = product.Valid;
                    Status = product.Status;
                    StatusId = product.StatusId;
                    Publisher = product.Publisher;
                    SelectedCount = 1;

                    UrlHelper url = new System.Web.Mvc.UrlHelper(System.Web.HttpContext.Current.Request.RequestContext);
                    this.Url = url.Action("Index", "Product", new { id }, System.Web.HttpContext.Current.Request.Url.Scheme);
                }
                else
                {
                    SelectedCount = intIds.Count;
                    MultiselectTooltip = GetHTMLTooltip(intIds);
                }
            }

            // Set from the current user's license management rights, whatever the number of ids.
            CanModify = API.AM.License.CanUserManageAny();

            this.Path = "~/Views/AM/Product/Detail/_Header.cshtml";
            ProductId = id;
        }

        /// <summary>
        /// Joins the full names of at most the first 15 products, each followed by a newline, and
        /// appends "..." when more ids were given. 20 ids give 15 lines plus "...", and 3 ids give
        /// 3 lines. Each id triggers its own product lookup.
        /// </summary>
        public string GetHTMLTooltip(List<int> productIds)
        {
            string title = string.Empty;

            foreach (int licenseId in productIds.Take(15))
            {
                title += Mimerex.API.AM.Product.GetById(licenseId).FullName;
                title += "\n";
            }

            if (productIds.Count > 15)
            {
                title += "...";
            }

            return title;
        }
    }
}
