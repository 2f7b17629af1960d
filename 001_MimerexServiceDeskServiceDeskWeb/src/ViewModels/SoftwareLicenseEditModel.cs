/*
 * Holds the software license edit form and converts it to and from a tblLicHist record through the
 * AutoMapper profile below. LoadData reads a license by id and maps it into a new model. It then
 * adds facts about the license's assignments: their count, whether they exceed the quantity, and
 * whether they go to the same object. The option-list properties use these facts to narrow which
 * quantity units and license types are offered. ToDbModel maps the posted model back into a
 * record.
 */
using System;
using System.Collections.Generic;
using Mimerex.API.AM;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;
using AutoMapper;
using Mimerex.API.Common.Model.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using System.Web.Mvc;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Service.AM;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Service.AM.Implementation;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.ViewModels
{
    public class SoftwareLicenseEditModel
    {
        /// <summary>
        /// Used by ToDbModel and LoadData for both directions of the tblLicHist mapping declared in
        /// LicenseEditViewModelProfile.
        /// </summary>
        private IMapper mapper = AutoMapperConfig.Configuration.CreateMapper();

        public SoftwareLicenseEditModel()
        {
            // ValidFrom defaults to today's UTC date, while ValidTo and UpgradeSupportTo start
            // empty; each date model has NoTimezoneConversion set.
            this.ValidFrom = new CustomDateTimeModel(DateTime.UtcNow.Date, true, true) { NoTimezoneConversion = true };
            this.ValidTo = new CustomDateTimeModel(null, true, true) { NoTimezoneConversion = true };
            this.UpgradeSupportTo = new CustomDateTimeModel(null, true, true) { NoTimezoneConversion = true };

            // Id is still null while the constructor runs, so a new model always gets the
            // CustomColumns built from the true argument rather than from a record id.
            this.CustomCols = CustomColumns;
        }

        public int? Id { get; set; }

        public bool IsPopup { get; set; }

        public bool CoverComponents { get; set; } = true;

        public bool? ChangeCostCenterInAssignments { get; set; }

        public bool? ChangeActivationKeyInAssignments { get; set; }

        public string Name { get; set; }

        public bool NameEdited { get; set; }

        public bool NoProductInstallation { get; set; }

        public string Note { get; set; }

        public int? Quantity { get; set; }

        public int ProductId { get; set; }

        public int QuantityUnitId { get; set; }

        public int LicenseTypeId { get; set; }

        public CustomDateTimeModel ValidFrom { get; set; }

        public CustomDateTimeModel ValidTo { get; set; }

        public CustomDateTimeModel UpgradeSupportTo { get; set; }

        public int? Organization { get; set; }

        public string CostCenter { get; set; }

        public string ActivationKey { get; set; }

        public string InventoryNumber { get; set; }

        public string LicenseIdExternal { get; set; }

        public bool AllowMultipleAssigment { get; set; }

        public bool AutomaticAssignment { get; set; }

        public bool IsAlreadyAssigned { get; set; }

        public bool ExceededLicense { get; set; }

        public bool IsAlreadyAssignedToSameObject { get; set; }

        public string AutomaticAssignmentFilter { get; set; }

        public CustomColumns CustomCols { get; set; }

        public bool IsOnlyForComputer { get; set; }

        /// <summary>
        /// Null and 0 both become null, so 0 means no organization; for example, Organization 0
        /// gives null and 12 gives 12.
        /// </summary>
        public int? OrganizationNode => Organization != null && Organization != 0
                        ? (int?)Organization.Value
                        : null;

        /// <summary>
        /// Builds a new CustomColumns on every read, from the license id when there is one,
        /// otherwise from the true argument, both under "LicHistCust".
        /// </summary>
        public CustomColumns CustomColumns => Id.HasValue ? new CustomColumns(Id.Value, "LicHistCust") :
                                                            new CustomColumns(true, "LicHistCust");

        /// <summary>
        /// Each option's Value is its LicQuantityUnitE number, and Selected compares QuantityUnitId
        /// with a fixed number per option. Per user is disabled for OEM licenses, matching the OEM
        /// option that GetLicenseTypeList disables for per-user licenses.
        /// </summary>
        public IEnumerable<SelectListItem> GetQuantityUnitList
        {
            get
            {
                SelectListItem perDevice = new SelectListItem()
                {
                    Selected = QuantityUnitId == 1,
                    Text = Localization.PerDevice,
                    Value = ((int)Mimerex.API.Common.Model.Enums.LicQuantityUnitE.PerDevice).ToString()
                };

                SelectListItem perUser = new SelectListItem()
                {
                    Selected = QuantityUnitId == 2,
                    Text = Localization.PerUser,
                    Value = ((int)Mimerex.API.Common.Model.Enums.LicQuantityUnitE.PerUser).ToString(),
                    Disabled = LicenseTypeId == (int)Mimerex.API.Common.Model.Enums.LicTypeE.Oem,
                };

                SelectListItem perConnection = new SelectListItem()
                {
                    Selected = QuantityUnitId == 3,
                    Text = Localization.PerConnection,
                    Value = ((int)Mimerex.API.Common.Model.Enums.LicQuantityUnitE.PerConnection).ToString()
                };

                SelectListItem perProcessor = new SelectListItem()
                {
                    Selected = QuantityUnitId == 4,
                    Text = Localization.PerProcessor,
                    Value = ((int)Mimerex.API.Common.Model.Enums.LicQuantityUnitE.PerProcessor).ToString()
                };

                SelectListItem perCore = new SelectListItem()
                {
                    Selected = QuantityUnitId == 5,
                    Text = Localization.PerCore,
                    Value = ((int)Mimerex.API.Common.Model.Enums.LicQuantityUnitE.PerCore).ToString()
                };

                // The order of the checks matters. An assigned license with a unit other than per
                // user, or a computer-only license, gets every unit except per user; for example,
                // an assigned license with unit 1 gets device, processor, core and connection.
                // Only when that test fails does an assigned per-user license get locked to per
                // user alone.
                if ((IsAlreadyAssigned && QuantityUnitId != 2) || IsOnlyForComputer)
                {
                    return new List<SelectListItem>() { perDevice, perProcessor, perCore, perConnection };
                }

                if (ReadOnlyQuantity())
                {
                    return new List<SelectListItem>() { perUser };
                }

                // An unassigned license that is not computer-only is offered all five units.
                return new List<SelectListItem>() { perDevice, perUser, perConnection, perProcessor, perCore };
            }
        }

        public IEnumerable<SelectListItem> GetLicenseTypeList
        {
            get
            {
                SelectListItem normal = new SelectListItem()
                {
                    Selected = LicenseTypeId == 1,
                    Text = Localization.Normal,
                    Value = ((int)Mimerex.API.Common.Model.Enums.LicTypeE.Normal).ToString()
                };

                SelectListItem unlimited = new SelectListItem()
                {
                    Selected = LicenseTypeId == 2,
                    Text = Localization.UnlimitedVolumeLicense,
                    Value = ((int)Mimerex.API.Common.Model.Enums.LicTypeE.Unlimited).ToString()
                };

                SelectListItem floating = new SelectListItem()
                {
                    Selected = LicenseTypeId == 3,
                    Text = Localization.Floating,
                    Value = ((int)Mimerex.API.Common.Model.Enums.LicTypeE.Floating).ToString()
                };

                SelectListItem oem = new SelectListItem()
                {
                    Selected = LicenseTypeId == 4,
                    Text = Localization.OEM,
                    Value = ((int)Mimerex.API.Common.Model.Enums.LicTypeE.Oem).ToString(),
                    Disabled = QuantityUnitId == (int)Mimerex.API.Common.Model.Enums.LicQuantityUnitE.PerUser,
                };

                // Once assignments outnumber Quantity, only unlimited and floating are offered;
                // for example, 12 assignment rows against a quantity of 10 hide normal and OEM.
                if (ExceededLicense)
                {
                    return new List<SelectListItem>() { unlimited, floating };
                }

                return new List<SelectListItem>() { normal, unlimited, floating, oem };
            }
        }

        /// <summary>
        /// True only for a per-user license that already has assignments; DisableQuantityUnit uses
        /// the same test.
        /// </summary>
        public bool ReadOnlyQuantity() => (IsAlreadyAssigned && QuantityUnitId == 2);

        public bool ShowAutomaticAssignmentSetting() => QuantityUnitId != 5 || QuantityUnitId != 2 || LicenseTypeId != 4;

        public bool ShowOrganizationField() => new SoftwareLicenseService().ShowOrganizationField();

        public bool DisableQuantityUnit() => (IsAlreadyAssigned && QuantityUnitId == 2);

        public bool ShowQuantityField() => (LicenseTypeId != (int)Mimerex.API.Common.Model.Enums.LicTypeE.Unlimited);

        /// <summary>
        /// Uses the forward map from LicenseEditViewModelProfile, so each form property lands in
        /// the renamed tblLicHist column listed there.
        /// </summary>
        public Mimerex.API.Common.Model.Database.tblLicHist ToDbModel() => mapper.Map<tblLicHist>(this);

        /// <summary>
        /// Returns a new model built from the stored record rather than filling this instance, so
        /// callers must use the return value.
        /// </summary>
        public SoftwareLicenseEditModel LoadData(int id)
        {
            ISoftwareLicenseService softwareService = new SoftwareLicenseService();

            tblLicHist license = License.GetById(id);
            CustomCols = CustomColumns;

            SoftwareLicenseEditModel result = mapper.Map<SoftwareLicenseEditModel>(license);
            result.NameEdited = true;
            int assignmentRowsCount = softwareService.GetAssignmentRowsCount(id);
            // A missing organization becomes 0, which OrganizationNode turns back into null.
            result.Organization = result.Organization ?? 0;
            // The license counts as exceeded only when a quantity is set and the rows exceed it:
            // 11 rows against 10 is exceeded, 10 against 10 is not, and a null quantity never is.
            result.ExceededLicense = (assignmentRowsCount > result.Quantity) && result.Quantity != null;
            // Any assignment row marks the license as assigned. This narrows the quantity-unit
            // list and locks per-user licenses to per user.
            result.IsAlreadyAssigned = assignmentRowsCount > 0;
            result.IsAlreadyAssignedToSameObject = softwareService.IsAssignedToSameObject(id);


            return result;
        }

        /// <summary>
        /// Renames the form properties to their tblLicHist columns; members left out of the list
        /// map by matching name. ReverseMap adds the record-to-model direction that LoadData relies
        /// on.
        /// </summary>
        private class LicenseEditViewModelProfile : Profile
        {
            public LicenseEditViewModelProfile()
            {
                this.CreateMap<SoftwareLicenseEditModel, tblLicHist>()
                    .ForMember(dest => dest.intLicHistId, m => m.MapFrom(src => src.Id))
                    .ForMember(dest => dest.lintProductId, m => m.MapFrom(src => src.ProductId))
                    .ForMember(dest => dest.LicKindId, m => m.MapFrom(src => src.QuantityUnitId))
                    .ForMember(dest => dest.LicTypeId, m => m.MapFrom(src => src.LicenseTypeId))
                    .ForMember(dest => dest.dteDate, m => m.MapFrom(src => src.ValidFrom.Value))
                    .ForMember(dest => dest.dteDateExpire, m => m.MapFrom(src => src.ValidTo.Value))
                    .ForMember(dest => dest.dteUpgradeTo, m => m.MapFrom(src => src.UpgradeSupportTo.Value))
                    .ForMember(dest => dest.OrganizationNodeId, m => m.MapFrom(src => src.Organization))
                    .ForMember(dest => dest.txtDepartment, m => m.MapFrom(src => src.CostCenter))
                    .ForMember(dest => dest.txtActivationKey, m => m.MapFrom(src => src.ActivationKey))
                    .ForMember(dest => dest.txtInventoryNum, m => m.MapFrom(src => src.InventoryNumber))
                    .ForMember(dest => dest.UId, m => m.MapFrom(src => src.LicenseIdExternal))
                    .ForMember(dest => dest.MultiAssign, m => m.MapFrom(src => src.AllowMultipleAssigment))
                    .ForMember(dest => dest.AutoAssign, m => m.MapFrom(src => src.AutomaticAssignment))
                    .ForMember(dest => dest.AutoAssignFilter, m => m.MapFrom(src => src.AutomaticAssignmentFilter))
                    .ForMember(dest => dest.CoverPackPartsWithoutPackageInstalled, m => m.MapFrom(src => src.CoverComponents))
                    .ForMember(dest => dest.LicenseCount, m => m.MapFrom(src => src.Quantity))
                    .ForMember(dest => dest.txtMemo, m => m.MapFrom(src => src.Note))
                    .ForMember(dest => dest.txtLicName, m => m.MapFrom(src => src.Name))
                    .ForMember(dest => dest.NoProductInstallation, m => m.MapFrom(src => src.NoProductInstallation))
                .ReverseMap();
            }
        }
    }
}
