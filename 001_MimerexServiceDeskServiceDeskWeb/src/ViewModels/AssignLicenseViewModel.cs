/*
 * Holds the form state for assigning a license to objects and converts it to a tblLicHistItem row.
 * Load fills it from a license record and, when an assignment id is given, from that existing
 * assignment. ToDbModel then maps the edited values back through the nested AutoMapper profile,
 * whose ReverseMap supplies the view-to-row direction. IsEdit, ShouldCheckCount and
 * ExcludeLicenseId depend on values that Load sets, so they only reflect a license after Load has
 * run.
 */
using Mimerex.API.Common.Model.Database;
using Mimerex.API.Utils;
using Mimerex.API;
using Mimerex.API.AM;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.AM.SoftwareLicenses;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Service.AM;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Service.AM.Implementation;
using AutoMapper;
using System.Collections.Generic;
using System.Linq;
using System.Web;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.ViewModels
{
    public class AssignLicenseViewModel
    {
        /// <summary>
        /// Each instance creates its own mapper from the shared AutoMapper configuration.
        /// </summary>
        private IMapper mapper = AutoMapperConfig.Configuration.CreateMapper();

        /// <summary>
        /// Edit mode depends only on AssignmentId being set; Load copies its assignmentId argument
        /// in, so passing null means a new assignment.
        /// </summary>
        public bool IsEdit { get { return AssignmentId != null; } }
        public int LicenseId { get; set; }

        public int? AssignmentId { get; set; }

        public int? ObjectId { get; set; }

        public List<int> ObjectIds { get; set; }

        public string Objects { get; set; }

        public tblLicHist.LicenseKind QuantityUnit { get; set; }

        public tblLicHist.LicenseType LicenseType { get; set; }

        public int AvailableCount { get; set; }

        public string ActivationKey { get; set; }

        public string CostCenter { get; set; }

        public string InventoryNumber { get; set; }

        public string Note { get; set; }

        /// <summary>
        /// Defaults to 1 for a new assignment; when editing, Load overwrites it with the stored
        /// count.
        /// </summary>
        public int? AssignedCountPerComputer { get; set; } = 1;

        public bool AllowMultipleAssignment { get; set; }

        /// <summary>
        /// Load sets this to the license's own id when the license does not allow multiple
        /// assignment, and to null when it does.
        /// </summary>
        public int? ExcludeLicenseId { get; set; }

        public bool ShouldCheckCount
        {
            get
            {
                // Subscription and Free licenses skip the quantity check; all other license types
                // have their count checked.
                return LicenseType != tblLicHist.LicenseType.Subscription && LicenseType != tblLicHist.LicenseType.Free;
            }
        }

        /// <summary>
        /// Returns true if any text field is non-empty. Otherwise the form still passes when a
        /// single ObjectId is set, or when there is no ObjectId and ObjectIds has at least one
        /// entry.
        /// </summary>
        public bool IsAtLeastOnFieldFilled()
        {
            if (!string.IsNullOrEmpty(ActivationKey) || !string.IsNullOrEmpty(CostCenter) || !string.IsNullOrEmpty(InventoryNumber) || !string.IsNullOrEmpty(Note) || !string.IsNullOrEmpty(ActivationKey))
                return true;
            if (!ObjectId.HasValue)
                return ObjectIds.Any();
            return true;
        }

        internal void Load(int licenseId, int? assignmentId)
        {
            ISoftwareLicenseService softwareLicenseService = new SoftwareLicenseService();

            var license = License.GetById(licenseId);

            AssignmentId = assignmentId;
            QuantityUnit = (tblLicHist.LicenseKind)license.LicKindId;
            LicenseType = (tblLicHist.LicenseType)license.LicTypeId.Value;

            if (license != null)
            {
                LicenseId = licenseId;
                AllowMultipleAssignment = license.MultiAssign;
                // The available count comes from the service, after the license record has been
                // mapped to SoftwareLicenseModel.
                AvailableCount = softwareLicenseService.GetAvailableCount(mapper.Map<Models.AM.SoftwareLicenses.SoftwareLicenseModel>(license));
                ExcludeLicenseId = (license.MultiAssign ? (int?)null : licenseId);

                // A new assignment starts from the license's own department and activation key as
                // defaults.
                if (!IsEdit)
                {
                    CostCenter = license.txtDepartment;
                    ActivationKey = license.txtActivationKey;
                }
                else
                {
                    var assignment = softwareLicenseService.GetAssignmentById(AssignmentId.Value);
                    if (assignment != null)
                    {
                        CostCenter = assignment.txtDepartment;
                        ActivationKey = assignment.ActivationKey;
                        Note = assignment.txtMemo;
                        InventoryNumber = assignment.txtInventoryNum;
                        ObjectId = assignment.NodeId;
                        AssignedCountPerComputer = assignment.LicensesCount;
                        // When editing, the count this assignment already holds is added back, so
                        // its own licenses are not counted as taken. For example, 3 available plus
                        // 2 held gives 5.
                        AvailableCount += AssignedCountPerComputer ?? 0;
                    }
                }
            }
        }

        public tblLicHistItem ToDbModel()
        {
            return mapper.Map<tblLicHistItem>(this);
        }

        class AssignLicenseViewModelProfile : AutoMapper.Profile
        {
            public AssignLicenseViewModelProfile()
            {
                // Maps database column names to view properties; ReverseMap adds the opposite
                // direction used by ToDbModel, and members not listed rely on matching names.
                CreateMap<tblLicHistItem, AssignLicenseViewModel>()
                   .ForMember(dest => dest.CostCenter, m => m.MapFrom(src => src.txtDepartment))
                   .ForMember(dest => dest.AssignmentId, m => m.MapFrom(src => src.intLicHistItemId))
                   .ForMember(dest => dest.InventoryNumber, m => m.MapFrom(src => src.txtInventoryNum))
                   .ForMember(dest => dest.LicenseId, m => m.MapFrom(src => src.lintLicHistId))
                   .ForMember(dest => dest.AssignedCountPerComputer, m => m.MapFrom(src => src.LicensesCount))
                   .ForMember(dest => dest.Note, m => m.MapFrom(src => src.txtMemo))
                   .ForMember(dest => dest.ObjectId, m => m.MapFrom(src => src.NodeId))
                   .ReverseMap();
            }
        }
    }
}
