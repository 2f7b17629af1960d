/*
 * Defines an admin grid that lists link types from the NodeRelationType table and is open only to
 * the roles named on the class. Construction declares the columns and then loads saved state. Both
 * the initial select and the select callback run a LinkTypesSelectResponse, whose query turns the
 * OneToMany bit into localized text. The raw LineStyle and LineColor values travel as data
 * columns, so CustomViewParameters can draw a sample line and localize the style name for each
 * row.
 */
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Attributes;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Grid;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Grid.Callbacks;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;
using System.Collections.Generic;
using System.Data;
using System.Threading.Tasks;
using System.Web.Mvc;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Admin.Scripts
{
    [AccessAuthorize(Roles = "AssetRelationsManager, Administrator, AssetAdministrator, SettingsManager")]
    public class LinkTypesGrid : WebGrid
    {
        public const string PROFILE_NAME = "Admin\\LinkTypesGridList";

        public enum ColumnIds
        {
            id,
            BeginName,
            EndName,
            Directional,
            Cyclic,
            OneToMany,
            LineStyle,
            LineColor,
            Line,
            AffectsNodeHealth
        }

        /// <summary>
        /// Columns are declared before LoadState runs, so the column set exists when the stored
        /// state is applied.
        /// </summary>
        public LinkTypesGrid() : base(PROFILE_NAME)
        {
            AllowHighlight = true;
            DeclareColumns();
            LoadState();
        }

        /// <summary>
        /// The extra data is ignored, and the grid is built exactly as by the parameterless
        /// constructor.
        /// </summary>
        public LinkTypesGrid(Dictionary<string, string> additionalData) : this() { }

        public override bool EmptyInitialSelect()
        {
            return true;
        }

        public override void LoadDefaultState()
        {
            // The default state comes from a localized resource string passed through
            // GetStateString.
            this.LoadState(GetStateString(Localization.Admin_LinkTypes_StateString));
        }

        /// <summary>
        /// Runs the query synchronously, without a callback model, and returns the response already
        /// executed.
        /// </summary>
        public override SelectCallbackResponse InitialSelect(ControllerContext ctx)
        {
            var res = new LinkTypesSelectResponse(this, ctx);
            res.Execute();
            return res;
        }

        public override SelectCallbackResponse GetSelCallRes(CallbackModel model, ControllerContext ctx)
        {
            // Returns the response without executing it, so running it is left to the caller.
            return new LinkTypesSelectResponse(model, this, ctx);
        }

        /// <summary>
        /// A null model returns null, and so does any callback other than "select".
        /// </summary>
        public override async Task<CallbackResponse> HandleCallbackAsync(CallbackModel model, ControllerContext ctx)
        {
            CallbackResponse resp = null;

            if (model == null)
                return null;

            if (model.callback == "select")
            {
                resp = new LinkTypesSelectResponse(model, this, ctx);
                await resp.ExecuteAsync();
            }
            return resp;
        }

        public override void DeclareColumns()
        {
            AddDbColumn(Localization.BeginName, ColumnIds.BeginName, SqlDbType.NVarChar, null, ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);
            AddDbColumn(Localization.EndName, ColumnIds.EndName, SqlDbType.NVarChar, null, ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);
            AddDbColumn(Localization.Directional, ColumnIds.Directional, SqlDbType.Bit, null, ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);
            AddDbColumn(Localization.AllowCycles, ColumnIds.Cyclic, SqlDbType.Bit, null, ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);
            AddDbColumn(Localization.Multiplicity, ColumnIds.OneToMany, SqlDbType.NVarChar, null, ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);
            AddDbColumn(Localization.Line, ColumnIds.Line, SqlDbType.NVarChar, "~/Views/Shared/Grid/Cells/CustomHtmlCell.cshtml", ColumnDefinition.EGridListHeaderDataFlag.gccfSortable);
            AddDbColumn(Localization.LineStyle, ColumnIds.LineStyle, SqlDbType.NVarChar, "~/Views/Shared/Grid/Cells/StringCell.cshtml", ColumnDefinition.EGridListHeaderDataFlag.gccfSortable);
            AddDbColumn(Localization.LineColor, ColumnIds.LineColor, SqlDbType.NVarChar, null, ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);
            // The health column is added only when IsSdActivated is true, so the visible columns
            // differ between installations.
            if (ActivationHelper.IsSdActivated)
                AddDbColumn(Localization.EndObjectHealthIsAffectedByBeginObjectHealth, ColumnIds.AffectsNodeHealth, SqlDbType.Bit, null, ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);
            // LineStyle and LineColor are also carried as data columns because the Line cell
            // builds its markup from those raw row values.
            AddDataColumn("id", true);
            AddDataColumn("NodeRelationTypeBehaviorId", false);
            AddDataColumn("LineStyle", false);
            AddDataColumn("LineColor", false);
        }

        public override Dictionary<string, object> CustomViewParameters(string dbColumn, IDictionary<string, object> rowData, ControllerContext ctx)
        {
            var url = new UrlHelper(ctx.RequestContext);
            if (dbColumn == "Line")
            {
                var res = new Dictionary<string, object>();
                // Builds a 2px top border from the row values: with LineStyle "dashed" and
                // LineColor "#f00" the style is "border-top: 2px dashed #f00;". The query returns
                // Line as an empty string, so this markup is the cell's only content.
                res.Add("Html", "<div style='border-top: 2px " + rowData["LineStyle"] + " " + rowData["LineColor"] + ";' class='link-type-line'></div>");
                res.Add("AddClass", "link-type-cell");

                return res;
            }
            else if (dbColumn == "LineStyle")
            {
                string value = string.Empty;
                var res = new Dictionary<string, object>();
                // The stored values dotted, dashed and solid become localized labels. Any other
                // value, or null, leaves the cell empty.
                switch (rowData["LineStyle"]?.ToString())
                {
                    case "dotted": { value = Localization.Dotted; break; }
                    case "dashed": { value = Localization.Dashed; break; }
                    case "solid": { value = Localization.Solid; break; }
                }
                res.Add("value", value);
                return res;
            }
            return base.CustomViewParameters(dbColumn, rowData, ctx);
        }

        public override string DefaultSortExpression()
        {
            return "[BeginName] ASC";
        }

        public class LinkTypesSelectResponse : SelectCallbackResponse
        {
            public LinkTypesSelectResponse(LinkTypesGrid grid, ControllerContext ctx) : base(grid, ctx) { }

            public LinkTypesSelectResponse(CallbackModel model, LinkTypesGrid grid, ControllerContext ctx) : base(model, grid, ctx) { }

            protected override void FormatQuery()
            {
                // Doubling single quotes keeps each localized label a valid SQL literal, so a
                // label it's becomes 'it''s'. A null label concatenates as an empty string and
                // gives ''.
                _query = @"
select
id, 
BeginName,
EndName,
Directional,
Cyclic,
case when OneToMany = 1 then '" + Localization.OneToMany?.Replace("'", "''") + @"' else '" + Localization.ManyToMany?.Replace("'", "''") + @"' end OneToMany,
NodeRelationTypeBehaviorId,
LineStyle,
LineColor,
'' Line,
AffectsNodeHealth
from NodeRelationType";
            }
        }
    }
}
