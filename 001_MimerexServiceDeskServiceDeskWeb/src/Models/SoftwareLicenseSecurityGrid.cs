/*
 * Lists and edits license access rights. A grid shows each LicRight row with its role or person,
 * read and modify flags, organization and a localized type label, and SoftwareLicenseRightModel
 * loads and saves a single right. The grid declares its columns and loads its saved state in its
 * constructor. The initial select and "select" callbacks both go through
 * SoftwareLicenseSecuritySelectResponse, whose FormatQuery holds the SQL. The right model keeps
 * form fields (MemberId, IsPerson, Read, Modify) beside the stored PersonId, RoleId, CanRead and
 * CanModify, converting them in Get and back in CreateOrUpdate.
 */
using System.Threading.Tasks;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Attributes;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Common;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Grid;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Grid.Callbacks;
using System.Data;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.Mvc;
using static Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database.Class;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;
using Dapper;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models
{
    [AccessAuthorize(Roles = "Administrator,SettingsManager")]
    public class SoftwareLicenseSecurityGrid : WebGrid
    {
        public const string PROFILE_NAME = "WebApp\\SoftwareLicenseSecurityGrid";

        public enum ColumnIds
        {
            CheckBoxSelect,
            Empty,
            RightMember,
            CanRead,
            CanModify,
            Organization,
            Type
        }

        public SoftwareLicenseSecurityGrid()
            : base(PROFILE_NAME)
        {
            // Highlighting is enabled before the columns are declared and the saved state is
            // applied.
            AllowHighlight = true;

            DeclareColumns();
            LoadState();
        }

        /// <summary>
        /// Delegates to the parameterless constructor, so columns and saved state still load while
        /// the dictionary is ignored.
        /// </summary>
        public SoftwareLicenseSecurityGrid(Dictionary<string, string> additionalData)
            : this()
        {

        }

        public override bool EmptyInitialSelect() { return true; }

        public override void LoadDefaultState()
        {
            LoadState(GetStateString(Localization.Admin_SoftwareLicenseSecurity_StateString));
        }

        public override SelectCallbackResponse InitialSelect(ControllerContext ctx)
        {
            var resp = new SoftwareLicenseSecuritySelectResponse(this, ctx);

            resp.Execute();

            return resp;
        }

        public override SelectCallbackResponse GetSelCallRes(CallbackModel model, ControllerContext ctx)
        {
            return new SoftwareLicenseSecuritySelectResponse(model, this, ctx);
        }

        public override async Task<CallbackResponse> HandleCallbackAsync(CallbackModel model, ControllerContext ctx)
        {
            CallbackResponse resp = null;

            // A null model gives null, and any callback other than "select" also returns null
            // because resp is never assigned.
            if (model == null)
                return null;

            if (model.callback == "select")
            { // Uzivatel se preklikl mezi Gridy a chce novy select
                resp = new SoftwareLicenseSecuritySelectResponse(model, this, ctx);

                await resp.ExecuteAsync();
            }

            return resp;
        }

        public override void DeclareColumns()
        {
            AddCheckboxColumn<ColumnIds>(ColumnIds.CheckBoxSelect, ColumnDefinition.EGridListHeaderDataFlag.gccfNoFilter | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignCenter | ColumnDefinition.EGridListHeaderDataFlag.gccfPermanentCheckbox);
            // RightMember renders through PortraitCell, which gets its parameters from
            // CustomViewParameters below.
            AddDbColumn<ColumnIds>(Localization.GroupPerson, ColumnIds.RightMember, SqlDbType.NVarChar, "~/Views/Shared/Grid/Cells/PortraitCell.cshtml", flags: ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft | ColumnDefinition.EGridListHeaderDataFlag.gccfSortable);
            AddDbColumn<ColumnIds>(Localization.ReadRight, ColumnIds.CanRead, SqlDbType.Bit, flags: ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft | ColumnDefinition.EGridListHeaderDataFlag.gccfSortable);
            AddDbColumn<ColumnIds>(Localization.EditRight, ColumnIds.CanModify, SqlDbType.Bit, flags: ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft | ColumnDefinition.EGridListHeaderDataFlag.gccfSortable);
            AddDbColumn<ColumnIds>(Localization.OrganizationSwLicense, ColumnIds.Organization, SqlDbType.NVarChar, flags: ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft | ColumnDefinition.EGridListHeaderDataFlag.gccfSortable);
            AddDbColumn<ColumnIds>(Localization.Type, ColumnIds.Type, SqlDbType.NVarChar, flags: ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft | ColumnDefinition.EGridListHeaderDataFlag.gccfSortable);
            // Only the id column passes true; the role, person and portrait fields are added by
            // name for use in row data.
            AddDataColumn("id", true);
            AddDataColumn("RoleId", false);
            AddDataColumn("PersonId", false);
            AddDataColumn("PersonPortraitHash", false);
        }

        /// <summary>
        /// The default ordering is the member name ascending, the same alias the query produces.
        /// </summary>
        public override string DefaultSortExpression()
        {
            return "RightMember ASC";
        }

        public override Dictionary<string, object> CustomViewParameters(string dbColumn, IDictionary<string, object> rowData, ControllerContext ctx)
        {
            // Only the RightMember column gets portrait data: the row's PersonId, display name and
            // PersonPortraitHash, then false, then whether the PersonId entry is non-null. Every
            // other column falls back to the base parameters.
            if (dbColumn == "RightMember")
            {
                return PortraitModel.GetPortraitCellData(rowData["PersonId"], rowData["RightMember"], rowData["PersonPortraitHash"], false, rowData["PersonId"] != null);
            }

            return base.CustomViewParameters(dbColumn, rowData, ctx);
        }

        public class SoftwareLicenseSecuritySelectResponse : SelectCallbackResponse
        {
            public SoftwareLicenseSecuritySelectResponse(SoftwareLicenseSecurityGrid grid, ControllerContext ctx) : base(grid, ctx)
            { }

            public SoftwareLicenseSecuritySelectResponse(CallbackModel model, SoftwareLicenseSecurityGrid grid, ControllerContext ctx) : base(model, grid, ctx)
            { }

            protected override void FormatQuery()
            {
                // A row with a matching role shows the role name and the localized "Group" label;
                // otherwise it shows the person's name and the "PersonShort" label, both looked up
                // in the default database culture. CanRead and CanModify are cast to bit to match
                // the Bit columns declared above, and a right with no matching node shows
                // Localization.Unassigned as its organization. The localized texts are placed
                // inside SQL string literals.
                _query = @"
                    select LR.id, 
                        '' as Icon, 
                        case when R.iRoleId is null then P.sPerson else R.sRole end as RightMember,
                        case when R.iRoleId is null then'" + Localization.ResourceManager.GetString("PersonShort", tLocale.GetDefaultDbCultureInfo()) + "' else '" + Localization.ResourceManager.GetString("Group", tLocale.GetDefaultDbCultureInfo()) + @"' end as Type,
                        cast(LR.CanRead as bit) CanRead,
                        cast(LR.CanModify as bit) CanModify,
                        LR.RoleId,
                        LR.PersonId,
                        ISNULL(N.txtName, '" + Localization.Unassigned + @"') as Organization,
                        P.PersonPortraitHash
                    from LicRight LR
                    left join tRole as R on R.iRoleId = LR.RoleId 
                    left join tPerson as P on P.iPersonId = LR.PersonId
                    left join tblNode N on N.intNodeId = LR.NodeId";
            }
        }
    }

    /// <summary>
    /// Gives a view a grid whose columns and saved state the grid constructor has already loaded.
    /// </summary>
    public class SoftwareLicenseSecurityModel
    {
        public SoftwareLicenseSecurityGrid Grid { get; set; }

        public SoftwareLicenseSecurityModel()
        {
            Grid = new SoftwareLicenseSecurityGrid();
        }
    }

    public class SoftwareLicenseRightModel : LicRight
    {
        public int MemberId { get; set; }
        public bool IsPerson { get; set; }
        public bool Read { get; set; }
        public bool Modify { get; set; }

        /// <summary>
        /// Each read runs a new query. The entries are active nodes of the organization class, with
        /// the node id as text for Value and the property kind 48 value for Text.
        /// </summary>
        public IEnumerable<SelectListItem> Organizations
        {
            get
            {
                using (var cs = ConnectionScope.Get())
                {
                    // The union adds a "0" entry for Unassigned, selected when the right has no
                    // NodeId; an organization entry is selected when its node id matches the
                    // right's NodeId.
                    var organizations =
                        cs.Connection.Query<SelectListItem>(@"select cast(nc.intNodeId as nvarchar(32)) as [Value],
	p.txtValue as [Text],
	cast(case when nc.intNodeId = @selId then 1 else 0 end as bit) as Selected
from tblNode nc
    join vPropertyKind p on p.lintNodeId = nc.intNodeId and p.intKindCode = 48
where nc.lintClassId = @classId and nc.IsActive = 1

union

select '0', '" + Localization.Unassigned + @"', cast(case when @selId is null then 1 else 0 end as bit)
order by Text
                        ", new
                        {
                            selId = NodeId,
                            classId = (int)ClassCode.clcOrganization
                        });

                    // Dapper's Query buffers results by default, so the list is complete before
                    // the using block disposes the scope.
                    return organizations;
                }
            }
        }

        public SoftwareLicenseRightModel() { }

        public static SoftwareLicenseRightModel Get(int id)
        {
            SoftwareLicenseRightModel right = new SoftwareLicenseRightModel();

            // An id of zero or less skips the database and returns an empty model with id left at
            // its default, which CreateOrUpdate will insert.
            if (id > 0)
            {
                using (var cs = ConnectionScope.Get())
                {
                    right = cs.Connection.Query<SoftwareLicenseRightModel>("select * from LicRight where id = @id", new
                    {
                        id = id
                    }, cs.Transaction).SingleOrDefault();

                    // A stored person takes precedence: a non-null PersonId makes IsPerson true
                    // and MemberId the person id, and otherwise MemberId comes from RoleId. Read
                    // and Modify are true only for a stored value of 1, so null and 0 both read as
                    // false.
                    right.IsPerson = right.PersonId != null;
                    right.MemberId = right.PersonId ?? right.RoleId.Value;
                    right.Read = right.CanRead == 1;
                    right.Modify = right.CanModify == 1;
                }
            }

            return right;
        }

        public void CreateOrUpdate()
        {
            // Exactly one of PersonId and RoleId is set from MemberId. For example, IsPerson false
            // and MemberId 7 give RoleId 7 and PersonId null. The flags are stored as 1 or null,
            // never 0.
            this.PersonId = IsPerson ? MemberId : (int?)null;
            this.RoleId = IsPerson ? (int?)null : MemberId;
            this.CanRead = Read ? (byte?)1 : (byte?)null;
            this.CanModify = Modify ? (byte?)1 : (byte?)null;
            // The "0" Unassigned entry from Organizations is turned back into a null NodeId.
            this.NodeId = NodeId == 0 ? (int?)null : NodeId;

            // A non-zero id updates the existing row, and id 0 creates a new one.
            if (id != 0)
            {
                this.Update();
            }
            else
            {
                this.Create();
            }
        }
    }
}
