/*
 * View models for editing a software product, adding components to it, setting the approval status
 * of one or more products, and replacing a product. ProductEditViewModel converts to and from the
 * tblProduct record through its nested AutoMapper profile. LoadData fetches the record by id and
 * returns a new mapped instance rather than filling the one it is called on. The select-list
 * properties turn the numeric Audit, Licensing and Status values into dropdown items and mark the
 * matching item as selected. ProductStatusModel's constructor reads a single product directly, or
 * asks the product service for a combined status when given several ids.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Mvc;
using Mimerex.API.Common.Model.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.SWProfiles;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Service.AM;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Service.AM.Implementation;
using AutoMapper;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.ViewModels.AM
{
    public class ProductEditViewModel
    {
        public ProductEditViewModel()
        {
            // At construction Id is still null, so this picks the new-record form of the custom
            // columns. Code that sets Id afterwards has to reassign CustomCols, as LoadData does.
            CustomCols = CustomColumns;
        }

        public bool IsPopup { get; set; }
        public bool Certified { get; set; }
        public int? Id { get; set; }
        public int? PublisherId { get; set; }
        public string Name { get; set; }
        public string Version { get; set; }
        public string Edition { get; set; }
        public string Platform { get; set; }
        public bool AddToSoftwareLibrary { get; set; }
        public bool WasAddedToStandard { get; set; }
        public int Audit { get; set; }
        public double? PricePerUnit { get; set; }
        public string AlterantiveSoftware { get; set; }
        public int Licensing { get; set; }
        public int? Language { get; set; }
        public string Description { get; set; }
        public bool OperatingSystem { get; set; }
        public CustomColumns CustomCols { get; set; }

        public CustomColumns CustomColumns
        {
            get
            {
                // Each read builds a new CustomColumns object. It is keyed to the product id once
                // Id has a value, and uses the boolean overload otherwise.
                return Id.HasValue ? new CustomColumns(Id.Value, "ProductCust") : new CustomColumns(true, "ProductCust");
            }
        }

        public IEnumerable<SelectListItem> GetAuditList
        {
            get
            {
                var list = new List<SelectListItem>();

                // The items appear in the order Yes (1), optional NotifyByEmail (3), No (2). The
                // posted value becomes Audit, which maps to SamTypeId. If Audit is 3 but the SAM
                // assistant is not activated, no item ends up selected.
                list.Add(new SelectListItem { Selected = Audit == 1, Text = Localization.Yes, Value = "1" });
                if (ActivationHelper.IsSAMAssistantActivated)
                {
                    list.Add(new SelectListItem { Selected = Audit == 3, Text = Localization.NotifyByEmail, Value = "3" });
                }
                list.Add(new SelectListItem { Selected = Audit == 2, Text = Localization.No, Value = "2" });

                return list;
            }
        }

        public IEnumerable<SelectListItem> GetLicensingList
        {
            get
            {
                // Values 1 to 4 map to lintProductTypeId. Any other Licensing value leaves every
                // item unselected.
                var commertial = new SelectListItem { Selected = Licensing == 1, Text = Localization.Commercial, Value = "1" };
                var freeware = new SelectListItem { Selected = Licensing == 2, Text = Localization.Freeware, Value = "2" };
                var shareware = new SelectListItem { Selected = Licensing == 3, Text = Localization.SharewareTrial, Value = "3" };
                var unspecified = new SelectListItem { Selected = Licensing == 4, Text = Localization.Unspecified, Value = "4" };
                var licensingList = new List<SelectListItem> { commertial, freeware, shareware, unspecified };
                if (Certified)
                {
                    // A certified product offers only its current licensing option. If Licensing
                    // matches none of 1 to 4, FirstOrDefault returns null and the list holds one
                    // null element.
                    return new List<SelectListItem>() { licensingList.FirstOrDefault(x => x.Selected) };
                }

                return licensingList;
            }
        }

        #region AutoMapper Config

        /// <summary>
        /// Each instance creates its own mapper from the shared AutoMapperConfig configuration.
        /// </summary>
        private IMapper mapper = AutoMapperConfig.Configuration.CreateMapper();

        internal tblProduct ToDbModel()
        {
            // Uses the reverse map. The OperatingSystem flag becomes lintProductCategoryId 1, or
            // null, through ConvertToCategory.
            return mapper.Map<tblProduct>(this);
        }

        private class ProductMapperProfile : Profile
        {
            public ProductMapperProfile()
            {
                // Forward mapping from the database record. Certified is true whenever
                // txtCertifiedBy is non-empty, and OperatingSystem is true only when the category
                // id is exactly 1. A category of 2, for example, gives false.
                CreateMap<tblProduct, ProductEditViewModel>()
                    .ForMember(dest => dest.Id, m => m.MapFrom(src => src.intProductId))
                    .ForMember(dest => dest.PublisherId, m => m.MapFrom(src => src.lintProducerCompanyId))
                    .ForMember(dest => dest.Name, m => m.MapFrom(src => src.txtName))
                    .ForMember(dest => dest.Version, m => m.MapFrom(src => src.txtVersion))
                    .ForMember(dest => dest.Edition, m => m.MapFrom(src => src.txtEdition))
                    .ForMember(dest => dest.Platform, m => m.MapFrom(src => src.txtPlatform))
                    .ForMember(dest => dest.AddToSoftwareLibrary, m => m.MapFrom(src => src.AddToSoftwareLibrary))
                    .ForMember(dest => dest.Audit, m => m.MapFrom(src => src.SamTypeId))
                    .ForMember(dest => dest.PricePerUnit, m => m.MapFrom(src => src.nPrice))
                    .ForMember(dest => dest.AlterantiveSoftware, m => m.MapFrom(src => src.AlternateApprovedProduct))
                    .ForMember(dest => dest.Licensing, m => m.MapFrom(src => src.lintProductTypeId))
                    .ForMember(dest => dest.Language, m => m.MapFrom(src => src.lintLangId))
                    .ForMember(dest => dest.Description, m => m.MapFrom(src => src.txtDescription))
                    .ForMember(dest => dest.Certified, m => m.MapFrom(src => !string.IsNullOrEmpty(src.txtCertifiedBy)))
                    .ForMember(dest => dest.OperatingSystem, m => m.MapFrom(src => src.lintProductCategoryId == 1))
                    .ReverseMap()
                    .ForMember(dest => dest.lintProductCategoryId, m => m.MapFrom(src => ConvertToCategory(src.OperatingSystem)))
                    ;
            }

            /// <summary>
            /// true gives 1 and false gives null rather than 0, so a product that is not an
            /// operating system is stored with no category.
            /// </summary>
            private int? ConvertToCategory(bool isOs)
            {
                return isOs ? (int?)1 : null;
            }

        }

        #endregion

        #region Load

        /// <summary>
        /// Setting Id here affects only this instance. Callers must use the returned object, which
        /// comes from the mapped database record.
        /// </summary>
        public ProductEditViewModel LoadData(int id)
        {
            Id = id;
            var service = new SoftwareLicenseService();

            tblProduct dbProduct = API.AM.Product.GetById(id);
            var vm = mapper.Map<ProductEditViewModel>(dbProduct);
            // The mapper built vm through the constructor while Id was null. CustomCols therefore
            // held the new-record columns and is rebuilt now that Id is set.
            vm.CustomCols = vm.CustomColumns;
            // Keeps the stored AddToSoftwareLibrary value from load time. Later edits to
            // AddToSoftwareLibrary do not change it.
            vm.WasAddedToStandard = vm.AddToSoftwareLibrary;
            return vm;
        }
        #endregion
    }

    /// <summary>
    /// ComponentIds is a plain string posted back from the form. The parameterless constructor
    /// leaves Grid null, and only the id constructor creates it.
    /// </summary>
    public class ProductAddComponentViewModel
    {
        public int ProductId { get; set; }
        public string ComponentIds { get; set; }

        public AddProductModel Grid { get; set; }

        public ProductAddComponentViewModel()
        {
        }

        public ProductAddComponentViewModel(int id)
        {
            ProductId = id;
            Grid = new AddProductModel();
        }
    }

    public class ProductStatusModel
    {
        public List<int> ProductIds { get; set; }
        public string ProductIdsString { get; set; }

        public ProductStatusModel()
        {
        }

        /// <summary>
        /// productIds must not be null. An empty list skips the single-product branch and goes to
        /// the service.
        /// </summary>
        public ProductStatusModel(List<int> productIds)
        {
            // The ids are joined with commas, so [4, 7] becomes "4,7".
            ProductIdsString = string.Join(",", productIds);

            if (productIds.Count == 1)
            {
                // With exactly one id the record is read directly. When ProductRejectedFrom is
                // null, the retirement date falls back to today's UTC date.
                var product = API.AM.Product.GetById(productIds[0]);
                Status = product.ProductStateId;
                WillBeRetired = new CustomDateTimeModel(product.ProductRejectedFrom ?? DateTime.UtcNow.Date, true, true)
                {
                    NoTimezoneConversion = true
                };
                ApprovedVersion = product.SupportedVersion;
                // For example: "<status label> - <product full name>".
                Name = Localization.SoftwareProductStatus + " - " + product.FullName;
                return;
            }

            IProductService service = new ProductService();
            // With several ids, values are copied only when the service returns exactly one model.
            // Otherwise Status stays 0, so GetStatusItems selects nothing, and the retirement date
            // defaults to today's UTC date.
            List<ProductStatusModel> products = service.GetStatusMultiple(productIds);

            if (products.Count == 1)
            {
                Status = products[0].Status;
                WillBeRetired = new CustomDateTimeModel(products[0].WillBeRetiredDate, true, true)
                {
                    NoTimezoneConversion = true
                };
                ApprovedVersion = products[0].ApprovedVersion;
            }
            else
            {
                WillBeRetired = new CustomDateTimeModel(DateTime.UtcNow.Date, true, true) { NoTimezoneConversion = true };
            }
            // The title carries the count of ids, e.g. "<status label> (3)" for three products.
            Name = string.Format("{0} ({1})", Localization.SoftwareProductStatus, productIds.Count());
        }

        public int Status { get; set; }

        /// <summary>
        /// The status values run from 1 to 6 in this fixed order. A Status of 0 leaves all items
        /// unselected.
        /// </summary>
        public IEnumerable<SelectListItem> GetStatusItems
        {
            get
            {
                var unclassified = new SelectListItem { Selected = Status == 1, Text = Localization.Unclassified, Value = "1" };
                var approving = new SelectListItem { Selected = Status == 2, Text = Localization.Approving, Value = "2" };
                var approved = new SelectListItem { Selected = Status == 3, Text = Localization.Approved, Value = "3" };
                var approvedRetireePlaned = new SelectListItem { Selected = Status == 4, Text = Localization.ApprovedRetirementPlanned, Value = "4" };
                var retired = new SelectListItem { Selected = Status == 5, Text = Localization.Retired, Value = "5" };
                var rejected = new SelectListItem { Selected = Status == 6, Text = Localization.Rejected, Value = "6" };
                return new List<SelectListItem> { unclassified, approving, approved, approvedRetireePlaned, retired, rejected };
            }
        }

        public CustomDateTimeModel WillBeRetired { get; set; }
        /// <summary>
        /// A plain date read from the service results in the multi-product branch. WillBeRetired is
        /// the editor model shown on the form.
        /// </summary>
        public DateTime WillBeRetiredDate { get; set; }

        public string ApprovedVersion { get; set; }

        public string Name { get; set; }
    }

    public class ReplaceProductModel
    {
        public int ProductId { get; set; }
        public string ProductName { get; set; }
        public int NewProductId { get; set; }

        public ReplaceProductModel()
        {
        }

        /// <summary>
        /// If the product is not found, ProductName stays null.
        /// </summary>
        public ReplaceProductModel(int productId)
        {
            ProductId = productId;
            var product = API.AM.Product.GetById(ProductId);
            if (product != null)
            {
                ProductName = product.FullName;
            }
        }
    }

}
