/*
 * Passes asset-management product queries to the product repository and saves products edited in
 * the UI. Most methods forward directly. GetDetectedActivationKey screens out non-positive ids,
 * and SuggestProductProperty turns a field type into the column to search. CreateOrUpdate converts
 * the edit view model and saves it through Product. It writes the returned id back into the view
 * model, and only then queues software-library validation and saves the custom columns.
 */
using System;
using System.Collections.Generic;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Repository.AM;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Repository.AM.Implementation;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.AM.Licenses;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.AM.Product;
using Mimerex.ServiceDesk.ServiceDeskWebApp.ViewModels.AM;
using Mimerex.API;
using Mimerex.API.AM;
using Mimerex.API.Common.Model.Database;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Service.AM.Implementation
{
    public class ProductService : IProductService
    {
        public IProductRepository productRepository = new ProductRepository();

        public IEnumerable<tblProduct> GetProductInLicensesSuggestion(string suggest, bool useRights)
        {
            return productRepository.GetProductInLicensesSuggestion(suggest, useRights);
        }

        public IEnumerable<tblProduct> GetProductInInstallationSuggestion(string suggest, bool onlyCertified = false)
        {
            return productRepository.GetProductInInstallationSuggestion(suggest, onlyCertified);
        }

        public string GetDetectedActivationKey(int productId, int computerId)
        {
            // Ids of zero or below cannot name a stored product or computer, so null is returned
            // without querying the repository.
            if (productId <= 0 || computerId <= 0)
            {
                return null;
            }

            return productRepository.GetDetectedActivationKey(productId, computerId);
        }

        public ProductModel GetViewModelById(int productId)
        {
            var product = this.productRepository.GetViewModelById(productId);

            return product;
        }

        public IEnumerable<object> SuggestProductProperty(PropertyFieldType fieldType, string productName, int? publisherId, string query)
        {
            // Product names are searched within the publisher, if one is given; version, edition
            // and platform are searched by their column name within the given product name. Any
            // other field type yields null rather than an empty list.
            switch (fieldType)
            {
                case PropertyFieldType.ProductName:
                    return productRepository.SuggestProductName(query, publisherId);
                case PropertyFieldType.Version:
                    return productRepository.SuggestProductProperty(query, "txtVersion", productName);
                case PropertyFieldType.Edition:
                    return productRepository.SuggestProductProperty(query, "txtEdition", productName);
                case PropertyFieldType.Platform:
                    return productRepository.SuggestProductProperty(query, "txtPlatform", productName);
                default:
                    return null;
            }
        }


        public int CreateOrUpdate(ProductEditViewModel model)
        {
            var productModel = new tblProduct();
            productModel = model.ToDbModel();

            // The id returned by the save is stored on the view model because the custom-column
            // and validation-queue steps below need it.
            model.Id = Product.CreateOrUpdate(productModel);

            // Custom columns of a new record start with Id 0 and take the product id here, so
            // their values are saved against this product.
            if(model.CustomCols.Id == 0)
            {
                model.CustomCols.Id = (int) model.Id;
            }

            // The product is queued only when the user asked to add it to the software library, it
            // is not already in the standard library, and the save produced a positive id.
            if (!model.WasAddedToStandard && model.AddToSoftwareLibrary && model.Id != null && model.Id.Value > 0)
            {
                Product.AddCustomProductToValidationQueueTable(model.Id.Value);
            }


            model.CustomCols.UpdateValues(null)  ;

            return productModel.intProductId;
        }

        public int GetProductPackageComponentsCount(int productId)
        {
            return productRepository.GetProductPackageComponentsCount(productId);
        }

        /// <summary>
        /// Is any product set as custom.
        /// </summary>
        /// <param name="list">List of products to check.</param>
        /// <returns>Returns true if any product is custom.</returns>
        public bool IsAnyProductCustom(List<int> list)
        {
            return productRepository.IsAnyProductCustom(list);
        }

        public List<ProductStatusModel> GetStatusMultiple(List<int> productIds)
        {
            return productRepository.GetStatusMultiple(productIds);
        }

    }
}
