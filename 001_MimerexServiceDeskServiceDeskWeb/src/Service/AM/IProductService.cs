using System.Collections.Generic;
using Mimerex.API.Common.Model.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.AM.Product;
using Mimerex.ServiceDesk.ServiceDeskWebApp.ViewModels.AM;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.AM.Licenses;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Service.AM
{
    /// <summary>
    /// Product maintenance and product suggestions for licences and installations.
    /// </summary>
    public interface IProductService
    {
        /// <summary>
        /// Creates or update product
        /// </summary>
        int CreateOrUpdate(ProductEditViewModel product);

        /// <summary>
        /// Gets view model by product id
        /// </summary>
        ProductModel GetViewModelById(int productId);

        /// <summary>
        /// Gets product in licenses suggestion
        /// </summary>
        IEnumerable<tblProduct> GetProductInLicensesSuggestion(string suggest, bool usedInLicenses);

        /// <summary>
        /// Gets product in installation suggestion
        /// </summary>
        IEnumerable<tblProduct> GetProductInInstallationSuggestion(string suggest, bool onlyCertified = false);

        /// <summary>
        /// Gets detected activation key by product id and computer id
        /// </summary>
        string GetDetectedActivationKey(int productId, int computerId);

        /// <summary>
        /// Suggest product property
        /// </summary>
        IEnumerable<object> SuggestProductProperty(PropertyFieldType formField, string productName, int? publisherId, string query);

        /// <summary>
        /// Gets product package components count
        /// </summary>
        int GetProductPackageComponentsCount(int productId);

        /// <summary>
        /// Checks if any of the products is custom
        /// </summary>
        bool IsAnyProductCustom(List<int> list);

        /// <summary>
        /// Gets status multiple
        /// </summary>
        List<ProductStatusModel> GetStatusMultiple(List<int> productIds);
    }
}
