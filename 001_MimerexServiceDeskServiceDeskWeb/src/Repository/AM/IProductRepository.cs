/*
 * Declares product data access. It covers name and property suggestions, product suggestions
 * within licenses or installations, one ProductModel by id, the detected activation key of one
 * product on one computer, a package component count, and batch checks over lists of product ids.
 */
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.AM.Product;
using Mimerex.API.Common.Model.Database;
using System.Collections.Generic;
using Mimerex.ServiceDesk.ServiceDeskWebApp.ViewModels.AM;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Repository.AM
{
    public interface IProductRepository
    {
        IEnumerable<tblProduct> GetProductInLicensesSuggestion(string suggest, bool useRights);

        IEnumerable<tblProduct> GetProductInInstallationSuggestion(string suggest, bool onlyCertified = false);

        string GetDetectedActivationKey(int productId, int computerId);

        ProductModel GetViewModelById(int productId);

        /// <summary>
        /// companyId is nullable, so suggestions can be asked for without naming a company.
        /// </summary>
        IEnumerable<object> SuggestProductName(string query, int? companyId);

        IEnumerable<object> SuggestProductProperty(string query, string fieldName, string productName);

        int GetProductPackageComponentsCount(int productId);

        bool IsAnyProductCustom(List<int> list);

        List<ProductStatusModel> GetStatusMultiple(List<int> productIds);
    }
}
