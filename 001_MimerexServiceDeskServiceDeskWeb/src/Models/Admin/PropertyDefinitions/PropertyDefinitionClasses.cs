/*
 * Shows a grid of object classes, each with its name and icon, whose nodes sit under a top-level
 * node and carry a property of a given kind id. PropertyDefinitionClasses only wraps the grid for
 * a view. The grid gets its kind id either directly or from a callback's additional data, then
 * declares its columns and loads its state. The first render runs a select synchronously through
 * InitialSelect, and later "select" callbacks build a new response and run it asynchronously. Both
 * paths reach FormatQuery, which reads KindId back from the grid and binds it as the query
 * parameter.
 */
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Attributes;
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
    /// <summary>
    /// View model that only holds the grid, built for one kind id.
    /// </summary>
    public class PropertyDefinitionClasses
    {
        public PropertyDefinitionClassesGrid Grid { get; set; }
        public PropertyDefinitionClasses(int kindId)
        {
            Grid = new PropertyDefinitionClassesGrid(kindId);
        }
    }

    [AccessAuthorize(Roles = "Administrator, AssetAdministrator, SettingsManager")]
    public class PropertyDefinitionClassesGrid : WebGrid
    {
        public int KindId { get; private set; }
        /// <summary>
        /// Both constructors run the same steps in the same order: set KindId, set the profile
        /// type, turn highlighting on, declare the columns, then load the state.
        /// </summary>
        public PropertyDefinitionClassesGrid(int kindId) : base(PROFILE_NAME)
        {
            KindId = kindId;
            ProfileType = WebGrid.GridProfileType.AM;
            AllowHighlight = true;

            DeclareColumns();
            LoadState();
        }

        public const string PROFILE_NAME = @"Admin\PropertyDefinitionClasses";

        public PropertyDefinitionClassesGrid(Dictionary<string, string> additionalData) : base(PROFILE_NAME)
        {
            int kindId;
            // A missing key or a value that is not an integer gives 0. For example, "12" gives 12,
            // while "abc" or no key at all gives 0.
            KindId = additionalData.ContainsKey("kindId") && int.TryParse(additionalData["kindId"], out kindId) ? kindId : 0;
            ProfileType = WebGrid.GridProfileType.AM;
            AllowHighlight = true;

            DeclareColumns();
            LoadState();
        }

        /// <summary>
        /// The values are implicit: cCheckBoxSelect is 0, Name is 1 and IconId is 2.
        /// </summary>
        public enum ColumnIds : int
        {
            cCheckBoxSelect = 0,

            Name,
            IconId
        }

        public override bool EmptyInitialSelect()
        {
            return true;
        }

        public override void LoadDefaultState()
        {
            // The default layout comes from a localized resource string, not from a stored
            // profile.
            LoadState(GetStateString(Localization.Admin_PropertyDefinitionClasses_StateString));
        }

        public override SelectCallbackResponse InitialSelect(ControllerContext ctx)
        {
            var resp = new PropertyDefinitionClassesSelectResponse(this, ctx);
            // This uses the same "kindId" key that the dictionary constructor reads, stored as
            // text, so KindId 12 is stored as "12".
            resp.AdditionalParameters["kindId"] = KindId.ToString();
            resp.Execute();
            return resp;
        }

        public override SelectCallbackResponse GetSelCallRes(CallbackModel model, ControllerContext ctx)
        {
            return new PropertyDefinitionClassesSelectResponse(model, this, ctx);
        }

        public override async Task<CallbackResponse> HandleCallbackAsync(CallbackModel model, ControllerContext ctx)
        {
            CallbackResponse resp = null;
            // A null model returns null before any response is built.
            if (model == null) return null;

            // Only the "select" callback is handled; any other callback name returns null.
            if (model.callback == "select")
            {
                resp = new PropertyDefinitionClassesSelectResponse(model, this, ctx);
                await resp.ExecuteAsync();
            }

            return resp;
        }

        public override void DeclareColumns()
        {
            AddCheckboxColumn(ColumnIds.cCheckBoxSelect, ColumnDefinition.EGridListHeaderDataFlag.gccfNoFilter
                | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignCenter | ColumnDefinition.EGridListHeaderDataFlag.gccfPermanentCheckbox);

            // Name is the only visible data column, drawn through the AssetKindCell view with the
            // values from CustomViewParameters.
            AddDbColumn(Localization.NodeKind, ColumnIds.Name, SqlDbType.NVarChar, "~/Views/Shared/Grid/Cells/AssetKindCell.cshtml",
                ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft, false, false, null);

            // These hidden columns keep the query's IconId and id aliases in each row, and
            // CustomViewParameters reads IconId from there to build the icon URL.
            AddDataColumn("IconId", true);
            AddDataColumn("id", true);
        }

        public override Dictionary<string, object> CustomViewParameters(string dbColumn, IDictionary<string, object> rowData, ControllerContext ctx)
        {
            var urlHelper = new UrlHelper(ctx.RequestContext);
            if (dbColumn == "Name")
            {
                var customValues =  new Dictionary<string, object>();
                // The text is added even when Name is null, but the icon path is added only for a
                // non-null name.
                customValues.Add("text", rowData["Name"]);
                if (rowData["Name"] != null)
                {
                    // The icon URL points to the Icon action of the Object controller, built from
                    // the row's IconId and the object-icons cache parameter.
                    customValues.Add("iconPath", urlHelper.DefaultAction("Icon", "Object", new { id = ((int?)rowData["IconId"]), type = CacheParams.ObjectIcons.Value }));
                }
                customValues.Add("isGrayedOut", false);
                return customValues;
            }
            // Any column other than Name uses the base parameters.
            return base.CustomViewParameters(dbColumn, rowData, ctx);
        }

        public override string DefaultSortExpression()
        {
            return "[Name] ASC";
        }

        public class PropertyDefinitionClassesSelectResponse : SelectCallbackResponse
        {
            public PropertyDefinitionClassesSelectResponse(PropertyDefinitionClassesGrid grid, ControllerContext ctx)
                : base(grid, ctx)
            {

            }

            public PropertyDefinitionClassesSelectResponse(CallbackModel model, PropertyDefinitionClassesGrid grid, ControllerContext ctx)
                : base(model, grid, ctx)
            {

            }

            protected override void FormatQuery()
            {
                // _grid is the owning grid, cast back to its type so its KindId can be read.
                var kindId = ((PropertyDefinitionClassesGrid)_grid).KindId;
                // One row is produced for each matching property, and distinct folds them into one
                // row per (class id, name, icon). If a class's nodes have two different icons,
                // that class shows up twice.
                _query = @"
                        select distinct
		                    o.lintClassId as id,
		                    dc.txtText Name,
		                    o.lintIconId as IconId
	                    from tblNode p
	                    join tblNodeParent np on np.lintParentNodeId = p.intNodeId
	                    join tblNode o on o.intNodeId = np.lintNodeId
	                    join tblDict dc on dc.lintClassId = o.lintClassId
	                    join tblProperty prop on prop.lintNodeId = o.intNodeId
	                    WHERE p.lintParentId is null and p.lintClassId = 3 and prop.lintKindId = @kindId";
                // The kind id is bound as @kindId and is not put into the SQL text.
                _whereParameters.Add("kindId", kindId);
            }
        }
    }
}
