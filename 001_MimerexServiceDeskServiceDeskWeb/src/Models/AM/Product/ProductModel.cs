/*
 * Carries one product's fields for views and can fetch a filled model through a product service
 * that each instance creates. Load and CustomColumns both key on Id, so set Id, directly or
 * through the int constructor, before calling either.
 */
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Service.AM;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Service.AM.Implementation;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.AM.Product
{
    public class ProductModel
    {
        IProductService productService = new ProductService();

        public ProductModel()
        {

        }

        public ProductModel(int id) : this()
        {
            Id = id;
        }

        public int Id { get; set; }
        public string Audit { get; set; }
        public string Name { get; set; }
        public string Publisher { get; set; }
        public bool Certified { get; set; }
        public bool Valid { get; set; }
        public double? PricePerUnit { get; set; }
        public string Licensing { get; set; }
        public string Status { get; set; }
        public int StatusId { get; set; }
        public string Language { get; set; }
        public string Description { get; set; }
        public bool OperatingSystem { get; set; }

        public CustomColumns CustomColumns()
        {
            return new CustomColumns(Id, "ProductCust");
        }

        /// <summary>
        /// Returns the model the service gives for Id and leaves this object's properties
        /// unchanged, so callers must use the return value.
        /// </summary>
        public ProductModel Load()
        {
            return productService.GetViewModelById(Id);
        }
    }
}
