/*
 * Turns a license history record into a view model with localized text for the license type and
 * the quantity unit. GetById loads the record through the license API and maps it with an
 * AutoMapper mapper made from the shared configuration. It can then fill the available count from
 * the license service and shows the localized Unassigned text when there is no organization. The
 * nested profile defines how each record field maps to a model property and allows mapping in
 * reverse. Its static helpers turn stored type and kind values into display names and clamp the
 * quantity.
 */
using System;
using Mimerex.API.AM;
using Mimerex.API.Common.Model.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Service.AM;
using AutoMapper;
using ISoftwareLicenseService = Mimerex.ServiceDesk.ServiceDeskWebApp.Service.AM.ISoftwareLicenseService;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.AM.SoftwareLicenses
{
    public class SoftwareLicenseModel
    {
        #region fields

        /// <summary>
        /// Every instance builds its own service, mapper and object service. This includes the
        /// throwaway instance that callers create only so they can call GetById.
        /// </summary>
        private readonly ISoftwareLicenseService _licenseService
            = new Service.AM.Implementation.SoftwareLicenseService();

        private readonly IMapper _mapper
            = Infrastructure.AutoMapperConfig.Configuration.CreateMapper();

        private readonly IObjectService _objectService
            = new Service.AM.Implementation.ObjectService();

        #region properties

        public string ActivationKey { get; set; }
        public bool? AutomaticAssignment { get; set; }
        public string CostCenter { get; set; }
        public int CountAvailable { get; set; }
        public int CountTotal { get; set; }
        public int Id { get; set; }

        public string InventoryNumber { get; set; }
        public string LicenseName { get; set; }
        public string LicenseType { get; set; }
        public tblLicHist.LicenseType LicenseTypeEnum { get; set; }
        public string Product { get; set; }
        public string Note { get; set; }
        public string Organization { get; set; }
        public int Quantity { get; set; }
        public string QuantityUnit { get; set; }
        public tblLicHist.LicenseKind QuantityUnitEnum { get; set; }
        public DateTime? UpgradeTo { get; set; }
        public bool Valid { get; set; }
        public DateTime ValidFrom { get; set; }
        /// <summary>
        /// False only for the Floating and Overal types; every other type value, including one with
        /// no named member, gives true.
        /// </summary>
        public bool ShouldCheckCount => LicenseTypeEnum != tblLicHist.LicenseType.Floating && LicenseTypeEnum != tblLicHist.LicenseType.Overal;
        public DateTime? ValidTo { get; set; }

        #endregion

        #endregion

        #region custom columns

        /// <summary>
        /// Custom column values are looked up by this license's Id under the "LicHistCust" name, so
        /// Id must be set before calling.
        /// </summary>
        public CustomColumns CustomColumns()
        {
            return new CustomColumns(Id, "LicHistCust");
        }

        #endregion

        /// <summary>
        /// Returns a new model and does not fill this instance, which only supplies the mapper and
        /// the service.
        /// </summary>
        public SoftwareLicenseModel GetById(int id, bool loadDetails = false)
        {
            var license = API.AM.License.GetById(id);
            var model = _mapper.Map<SoftwareLicenseModel>(license);
            if (loadDetails)
            {
                // The available count is computed from the mapped model, so mapping has to come
                // first.
                model.CountAvailable = _licenseService.GetAvailableCount(model);
            }

            // Organization has no explicit mapping in the profile, and a null value is replaced
            // with the localized Unassigned text for display.
            model.Organization = model.Organization ?? Localization.Unassigned;
            return model;
        }

        private class SoftwareLicenseMapperProfile : Profile
        {
            /// <summary>
            /// A missing LicTypeId becomes 0 for both the type name and the type enum. LicKindId is
            /// cast straight to the kind enum, so a kind with no matching case leaves QuantityUnit
            /// null. Quantity goes through GetNumber with a missing count treated as 0, while
            /// CountTotal takes LicenseCount as it is.
            /// </summary>
            public SoftwareLicenseMapperProfile()
            {
                // ReverseMap adds the opposite mapping from the model back to tblLicHist.
                CreateMap<tblLicHist, SoftwareLicenseModel>()
                    .ForMember(dest => dest.ActivationKey, m => m.MapFrom(src => src.txtActivationKey))
                    .ForMember(dest => dest.AutomaticAssignment, m => m.MapFrom(src => src.AutoAssign))
                    .ForMember(dest => dest.CostCenter, m => m.MapFrom(src => src.txtDepartment))
                    .ForMember(dest => dest.CountTotal, m => m.MapFrom(src => src.LicenseCount))
                    .ForMember(dest => dest.Id, m => m.MapFrom(src => src.intLicHistId))
                    .ForMember(dest => dest.InventoryNumber, m => m.MapFrom(src => src.txtInventoryNum))
                    .ForMember(dest => dest.LicenseName, m => m.MapFrom(src => src.txtLicName))
                    .ForMember(dest => dest.LicenseType, m => m.MapFrom(src => GetLicenseTypeName(src.LicTypeId ?? 0)))
                    .ForMember(dest => dest.Note, m => m.MapFrom(src => src.txtMemo))
                    .ForMember(dest => dest.QuantityUnit, m => m.MapFrom(src => GetLicenseModeName((tblLicHist.LicenseKind)src.LicKindId)))
                    .ForMember(dest => dest.Valid, m => m.MapFrom(src => src.IsValid))
                    .ForMember(dest => dest.Quantity, m => m.MapFrom(src => GetNumber(src.IsValid, src.LicenseCount ?? 0)))
                    .ForMember(dest => dest.QuantityUnitEnum, m => m.MapFrom(src => (tblLicHist.LicenseKind)src.LicKindId))
                    .ForMember(dest => dest.LicenseTypeEnum, m => m.MapFrom(src => (tblLicHist.LicenseType)(src.LicTypeId ?? 0)))
                    .ForMember(dest => dest.UpgradeTo, m => m.MapFrom(src => src.dteUpgradeTo))
                    .ForMember(dest => dest.ValidFrom, m => m.MapFrom(src => src.dteDate))
                    .ForMember(dest => dest.ValidTo, m => m.MapFrom(src => src.dteDateExpire))
                        .ReverseMap();
            }
        }

        #region static methods

        /// <summary>
        /// Kinds without a case return null, so no unit text is shown.
        /// </summary>
        private static string GetLicenseModeName(tblLicHist.LicenseKind quantityKind)
        {
            switch (quantityKind)
            {
                case tblLicHist.LicenseKind.Device:
                    return Localization.PerDevice;
                case tblLicHist.LicenseKind.User:
                    return Localization.PerUser;
                case tblLicHist.LicenseKind.Connection:
                    return Localization.PerConnection;
                case tblLicHist.LicenseKind.Processor:
                    return Localization.PerProcessor;
                case tblLicHist.LicenseKind.Core:
                    return Localization.PerCore;
                default:
                    return null;
            }
        }

        /// <summary>
        /// The id is cast to the type enum, and any value without a case, such as a 0 from a
        /// missing LicTypeId that matches no listed type, returns null.
        /// </summary>
        private static string GetLicenseTypeName(int typeId)
        {
            switch ((tblLicHist.LicenseType)typeId)
            {
                case tblLicHist.LicenseType.Normal:
                    return Localization.Normal;
                case tblLicHist.LicenseType.Overal:
                    return Localization.UnlimitedVolumeLicense;
                case tblLicHist.LicenseType.Floating:
                    return Localization.Floating;
                case tblLicHist.LicenseType.OEM:
                    return Localization.OEM;
                default:
                    return null;
            }
        }

        /// <summary>
        /// Shows the count only for a valid license with a count of zero or more. For example,
        /// valid with 5 gives 5, invalid with 5 gives 0, and valid with -1 gives 0.
        /// </summary>
        private static int GetNumber(bool isValid, int count)
        {
            return isValid && count >= 0 ? count : 0;
        }

        #endregion static methods
    }
}
