/*
 * Declares the admin grid that lists every row of tblIcon with its name, SVG and bitmap previews
 * and two flags: whether the icon is a system icon and whether anything refers to it. The
 * constructor declares the columns and then loads the saved state. Select callbacks and the first
 * load both build an AMIconsSelectResponse whose FormatQuery supplies the SQL.
 * CustomViewParameters swaps the SVG and BMP cell values for URLs of the Object/Icon action, so
 * the image cells render pictures rather than text.
 */
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Attributes;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Grid;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Grid.Callbacks;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;
using System;
using System.Collections.Generic;
using System.Data;
using System.Threading.Tasks;
using System.Web.Mvc;
using static Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Grid.ColumnDefinition;
using static Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Grid.WebGrid;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Admin.AMIcons
{
    [AccessAuthorize(Roles = "Administrator, AssetAdministrator, SettingsManager")]
    public class AMIconsGrid : WebGrid
    {
        public const string PROFILE_NAME = @"Admin\AMIconsGrid";

        /// <summary>
        /// These names are turned into strings and must match the column aliases in FormatQuery
        /// (Name, SVG, BMP, System, IsUsed), as well as the [Name] used by DefaultSortExpression.
        /// </summary>
        public enum ColumnIds
        {
            cCheckBoxSelect,
            Name,
            SVG,
            BMP,
            System,
            IsUsed
        }

        /// <summary>
        /// Columns are declared before LoadState so the state is applied to a grid whose columns
        /// already exist.
        /// </summary>
        public AMIconsGrid() : base(PROFILE_NAME)
        {
            AllowHighlight = true;
            DeclareColumns();
            LoadState();
        }

        /// <summary>
        /// additionalData is ignored; this grid needs no outside parameters.
        /// </summary>
        public AMIconsGrid(Dictionary<string, string> additionalData) : this() { }

        public override bool EmptyInitialSelect()
        {
            return true;
        }

        public override void LoadDefaultState()
        {
            LoadState(GetStateString(Localization.Admin_AMIcons_StateString));
        }

        /// <summary>
        /// The first load runs the query at once with Execute, whereas GetSelCallRes returns a
        /// response that has not been executed.
        /// </summary>
        public override SelectCallbackResponse InitialSelect(ControllerContext ctx)
        {
            var response = new AMIconsSelectResponse(this, ctx);

            response.Execute();

            return response;
        }

        public override SelectCallbackResponse GetSelCallRes(CallbackModel model, ControllerContext ctx)
        {
            return new AMIconsSelectResponse(model, this, ctx);
        }

        /// <summary>
        /// Only the "select" callback is handled; any other callback name, like a null model,
        /// yields null.
        /// </summary>
        public override async Task<CallbackResponse> HandleCallbackAsync(CallbackModel model, ControllerContext ctx)
        {
            CallbackResponse resp = null;
            if (model == null)
            {
                return null;
            }

            if (model.callback == "select")
            {
                resp = new AMIconsSelectResponse(model, this, ctx);
                await resp.ExecuteAsync();
            }


            return resp;
        }

        public override void DeclareColumns()
        {
            AddCheckboxColumn(
                ColumnIds.cCheckBoxSelect,
                EGridListHeaderDataFlag.gccfNoFilter |
                EGridListHeaderDataFlag.gccfAlignCenter |
                EGridListHeaderDataFlag.gccfPermanentCheckbox);

            AddDbColumn(Localization.Name, ColumnIds.Name, SqlDbType.NVarChar, null, EGridListHeaderDataFlag.gccfSortable | EGridListHeaderDataFlag.gccfAlignLeft);
            AddDbColumn(Localization.SVG, ColumnIds.SVG, SqlDbType.NVarChar, "~/Views/Shared/Grid/Cells/AssetKindCell.cshtml", EGridListHeaderDataFlag.gccfSortable | EGridListHeaderDataFlag.gccfAlignLeft);
            AddDbColumn(Localization.BMP, ColumnIds.BMP, SqlDbType.NVarChar, "~/Views/Shared/Grid/Cells/AssetKindCell.cshtml", EGridListHeaderDataFlag.gccfSortable | EGridListHeaderDataFlag.gccfAlignLeft);
            AddDbColumn(Localization.System, ColumnIds.System, SqlDbType.Bit, null, EGridListHeaderDataFlag.gccfSortable | EGridListHeaderDataFlag.gccfAlignLeft);
            AddDbColumn(Localization.IsUsed, ColumnIds.IsUsed, SqlDbType.Bit, null, EGridListHeaderDataFlag.gccfSortable | EGridListHeaderDataFlag.gccfAlignLeft);

            this.AddDataColumn("id", true);
            // The page's commands (Remove) read whether the selected icon is a system one or in use.
            this.AddDataColumn("System");
            this.AddDataColumn("IsUsed");
        }

        public override Dictionary<string, object> CustomViewParameters(string dbColumn, IDictionary<string, object> rowData, ControllerContext ctx)
        {
            UrlHelper urlHelper = new UrlHelper(ctx.RequestContext);

            // For the SVG column, the cell gets a URL to the Object/Icon action for this row's id
            // at the configured object-icon size.
            if (dbColumn == ColumnIds.SVG.ToString())
            {
                return new Dictionary<string, object>
                {
                    {"iconPath", urlHelper.DefaultAction("Icon", "Object", new { id = (int?)rowData["id"], size = CacheParams.ObjectIcons.Value })}
                };
            }

            // The BMP column uses the same URL with isBmp = true added, so both preview cells
            // share AssetKindCell but show different images.
            if (dbColumn == ColumnIds.BMP.ToString())
            {
                return new Dictionary<string, object>
                {
                    { "iconPath" ,urlHelper.DefaultAction("Icon", "Object", new { id = (int?)rowData["id"], size = CacheParams.ObjectIcons.Value, isBmp = true}) }
                };
            }

            return base.CustomViewParameters(dbColumn, rowData, ctx);
        }

        public override string DefaultSortExpression()
        {
            return $@"[{ColumnIds.Name}] ASC";
        }

        public class AMIconsSelectResponse : SelectCallbackResponse
        {
            public AMIconsSelectResponse(AMIconsGrid grid, ControllerContext ctx) : base(grid, ctx)
            {

            }

            public AMIconsSelectResponse(CallbackModel model, AMIconsGrid grid, ControllerContext ctx) : base(model, grid, ctx)
            {

            }

            protected override void FormatQuery()
            {
                // SVG and BMP only carry txtDesc as placeholder text, because the images come from
                // CustomViewParameters. System is 1 when uid is not null. IsUsed is 1 when any
                // tblKind or tblNode row has lintIconId equal to the icon's id. For example, an
                // icon referenced by one tblNode row and no tblKind row gets IsUsed = 1.
                _query = @"
select 
	intIconId as id,
	txtDesc as [Name],
	txtDesc as SVG, 
	txtDesc as BMP,
	CASE 
        WHEN uid IS NULL THEN  CAST(0 as bit)  ELSE  CAST(1 as bit)  END AS [System],
	CASE WHEN  exists(select top 1 1 from tblKind where lintIconId = intIconId) or  exists(select top 1 1 from tblNode where lintIconId = intIconId)
       THEN CAST(1 as bit)
       ELSE CAST(0 as bit)
       END IsUsed
from tblIcon
";
            }
        }        
    }
}
