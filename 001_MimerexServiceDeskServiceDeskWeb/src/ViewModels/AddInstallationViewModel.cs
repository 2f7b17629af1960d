/*
 * Holds the form data for adding an installation: comma-separated object and product id strings, a
 * note, a popup flag and one optional product id. GetProductListInitialValues splits ProductIds on
 * commas with ToIntList and turns each id into a suggestion entry by looking up its product.
 */
using Mimerex.API;
using Mimerex.API.Utils;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.AM.Product;
using System.Collections.Generic;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.ViewModels
{
    public class AddInstallationViewModel
    {
        public string ObjectIds { get; set; }
        public string ProductIds { get; set; }
        /// <summary>
        /// Starts as an empty list, and neither constructor fills it.
        /// </summary>
        public List<SuggestProductModel> InitialProducts { get; set; } = new List<SuggestProductModel>();
        public string Note { get; set; }
        public bool IsPopup { get; set; }
        public int? ProductId { get; set; }

        public AddInstallationViewModel()
        {

        }

        public AddInstallationViewModel(string objectIds, string productIds)
        {
            ObjectIds = objectIds;
            ProductIds = productIds;
        }

        /// <summary>
        /// Does one product lookup per parsed id, and the result keeps the order of the ids.
        /// </summary>
        public IEnumerable<SuggestProductModel> GetProductListInitialValues()
        {
            var products = new List<SuggestProductModel>();

            var productIds = ProductIds.ToIntList(',');
            foreach (var productId in productIds)
            {
                var product = API.AM.Product.GetById(productId);
                // The Id comes from the parsed string, while the name and validity flag come from
                // the looked-up product.
                products.Add(new SuggestProductModel() { Id = productId, Name = product.FullName, Valid = product.bolValid });
            }

            return products;
        }
    }
}
