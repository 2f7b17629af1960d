/*
 * Lists the access rights stored for one kind id. Each row shows the object class name, the role,
 * and a read flag and a modify flag. Construction and selection follow the same path as the other
 * property-definition grid: the kind id comes from the constructor or from additional data,
 * InitialSelect runs a select synchronously, and "select" callbacks run one asynchronously.
 * FormatQuery binds the kind id and a localized label, and CustomViewParameters draws the role as
 * a portrait cell.
 */
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Attributes;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Common;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Grid;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Grid.Callbacks;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;
using System.Collections.Generic;
using System.Data;
using System.Threading.Tasks;
using System.Web;
using System.Web.Mvc;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Admin.PropertyDefinitions
{
    [AccessAuthorize(Roles = "Administrator, AssetAdministrator, SettingsManager")]
    public class PropertyDefinitionSecurityGrid : WebGrid
    {
        public int KindId { get; private set; }
        public PropertyDefinitionSecurityGrid(int kindId) : base(PROFILE_NAME)
        {
            KindId = kindId;
            ProfileType = WebGrid.GridProfileType.AM;
            AllowHighlight = true;

            DeclareColumns();

            LoadState();
        }

        /// <summary>
        /// Both constructors pass this profile name to the base grid.
        /// </summary>
        public const string PROFILE_NAME = @"Console\KindRightsListCtrl";

        public PropertyDefinitionSecurityGrid(Dictionary<string, string> additionalData) : base(PROFILE_NAME)
        {
            int kindId;
            // A missing or non-numeric "kindId" gives 0, in the same way as in
            // PropertyDefinitionClassesGrid.
            KindId = additionalData.ContainsKey("kindId") && int.TryParse(additionalData["kindId"], out kindId) ? kindId : 0;
            ProfileType = WebGrid.GridProfileType.AM;
            AllowHighlight = true;

            DeclareColumns();
            LoadState();
        }
        /// <summary>
        /// Role is 0, ObjectKind 1, CanRead 2, CanModify 3 and cCheckBoxSelect 4. These values do
        /// not follow the order in which DeclareColumns adds the columns.
        /// </summary>
        public enum ColumnIds : int
        {
            Role = 0,
            ObjectKind,
            CanRead,
            CanModify,

            cCheckBoxSelect,
        }

        public override bool EmptyInitialSelect()
        {
            return true;
        }

        public override void LoadDefaultState()
        {
            LoadState(GetStateString(Localization.Admin_KindRights_StateString));
        }

        public override SelectCallbackResponse InitialSelect(ControllerContext ctx)
        {
            var resp = new PropertyDefinitionSecuritySelectResponse(this, ctx);
            // The kind id is written under the same "kindId" key that the dictionary constructor
            // reads.
            resp.AdditionalParameters["kindId"] = KindId.ToString();
            resp.Execute();
            return resp;
        }

        public override SelectCallbackResponse GetSelCallRes(CallbackModel model, ControllerContext ctx)
        {
            return new PropertyDefinitionSecuritySelectResponse(model, this, ctx);
        }

        public override async Task<CallbackResponse> HandleCallbackAsync(CallbackModel model, ControllerContext ctx)
        {
            CallbackResponse resp = null;
            // A null model returns null, and any callback other than "select" also returns null.
            if (model == null) return null;

            if (model.callback == "select")
            {
                resp = new PropertyDefinitionSecuritySelectResponse(model, this, ctx);
                await resp.ExecuteAsync();
            }

            return resp;
        }

        public override void DeclareColumns()
        {
            AddCheckboxColumn(ColumnIds.cCheckBoxSelect, ColumnDefinition.EGridListHeaderDataFlag.gccfNoFilter
                  | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignCenter | ColumnDefinition.EGridListHeaderDataFlag.gccfPermanentCheckbox);

            AddDbColumn(Localization.ObjectKind, ColumnIds.ObjectKind, SqlDbType.NVarChar, null, ColumnDefinition.EGridListHeaderDataFlag.gccfSortable
                | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft, false, false, null);

            // Role cells use the PortraitCell view, and CustomViewParameters supplies their data.
            AddDbColumn(Localization.Group, ColumnIds.Role, SqlDbType.NVarChar, "~/Views/Shared/Grid/Cells/PortraitCell.cshtml", ColumnDefinition.EGridListHeaderDataFlag.gccfSortable
                | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft, false, false, null);

            // Both rights columns are declared as Bit, which matches the casts to bit in the
            // query.
            AddDbColumn(Localization.ReadRight, ColumnIds.CanRead, SqlDbType.Bit, null, ColumnDefinition.EGridListHeaderDataFlag.gccfSortable
                | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft, false, false, null);

            AddDbColumn(Localization.Change, ColumnIds.CanModify, SqlDbType.Bit, null, ColumnDefinition.EGridListHeaderDataFlag.gccfSortable
                | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft, false, false, null);
            // The row id is kept as a hidden data column.
            AddDataColumn("id", true);
        }

        public override Dictionary<string, object> CustomViewParameters(string dbColumn, IDictionary<string, object> rowData, ControllerContext ctx)
        {
            var urlHelper = new UrlHelper(ctx.RequestContext);
            if (dbColumn == "Role")
            {
                // Only the role name is passed to the portrait helper; the other arguments are
                // null or false.
                return PortraitModel.GetPortraitCellData(null, rowData["Role"], null, false);
            }
            return base.CustomViewParameters(dbColumn, rowData, ctx);
        }

        public override string DefaultSortExpression()
        {
            // Rows are sorted by the role name.
            return "[Role] ASC";
        }

        public class PropertyDefinitionSecuritySelectResponse : SelectCallbackResponse
        {
            public PropertyDefinitionSecuritySelectResponse(PropertyDefinitionSecurityGrid grid, ControllerContext ctx)
                : base(grid, ctx)
            {

            }

            public PropertyDefinitionSecuritySelectResponse(CallbackModel model, PropertyDefinitionSecurityGrid grid, ControllerContext ctx)
                : base(model, grid, ctx)
            {

            }

            protected override void FormatQuery()
            {
                var kindId = ((PropertyDefinitionSecurityGrid)_grid).KindId;
                // The left joins keep rights whose class or role has no match. A missing class
                // name is replaced by the localized "all object kinds" text, and a missing role
                // leaves Role null.
                _query = @"select 
	            id, 
	            coalesce(c.txtText, @AllObjectKinds) as ObjectKind, 
	            r.sRole Role,
	            cast(CanRead as bit) CanRead, 
	            cast(CanModify as bit) CanModify 
            from KindRight kr 
	            left join tblDict c on c.lintClassId  = kr.ClassId 
	            left join tRole r on kr.RoleId = r.iRoleId where kr.KindId = @KindId";
                // The localized label is bound as a parameter, so coalesce fills in the text for
                // the current culture.
                _whereParameters.Add("AllObjectKinds", Localization.AllObjectKinds);
                _whereParameters.Add("KindId", kindId);
            }
        }
    }

    #region ListItem
    /// <summary>
    /// Holds a class's id, icon id and name, with an AutoMapper profile that maps it to
    /// tblDict.SuggestDictModel and back.
    /// </summary>
    public class ObjectKindListItem
    {
        public int Id { get; set; }
        public int IconId { get; set; }
        public string Name { get; set; }

        private class AutoMapperProfile : AutoMapper.Profile
        {
            public AutoMapperProfile()
            {
                CreateMap<ObjectKindListItem, Database.tblDict.SuggestDictModel>().ReverseMap();
            }
        }
    }

    /// <summary>
    /// Holds one role's name along with its read and modify flags.
    /// </summary>
    public class ObjectKindSecurityListItem
    {
        public bool CanModify { get; set; }
        public bool CanRead { get; set; }
        public string RoleName { get; set; }
    }
    #endregion
}
