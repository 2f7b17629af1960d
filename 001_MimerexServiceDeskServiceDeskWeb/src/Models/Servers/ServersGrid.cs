using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Attributes;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Grid.Callbacks;
using Dapper;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Mvc;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Grid;
using Localization = Mimerex.ServiceDesk.ServiceDeskWebApp.Resources.Localization;
using System.Data;
using System.Threading.Tasks;
using Mimerex.API.Utils;
using System.Web;
using System.ComponentModel.DataAnnotations;
using Newtonsoft.Json;
using Mimerex.API.Common.Model.Database;
using Microsoft.Ajax.Utilities;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Servers
{
    /// <summary>
    /// Grid servers in admin page
    /// </summary>
    [AccessAuthorize(Roles = "Administrator,SettingsManager")]
    public class ServersGrid : Grid.WebGrid
    {
        /// <summary>
        /// Profile name in DB
        /// </summary>
        public const string PROFILE_NAME = @"Admin\CServersDlg.GridState";

        #region Constructors
        /// <summary>
        /// Constructor
        /// </summary>
        public ServersGrid()
            : base(PROFILE_NAME)
        {
            AllowHighlight = true;
            AllowClickToUrl = true;

            // Columns are declared before the stored state for PROFILE_NAME is loaded, so that
            // state has columns to apply to.
            DeclareColumns();
            LoadState();
        }
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="additionalData"></param>
        public ServersGrid(Dictionary<string, string> additionalData)
            : this()
        {
        }
        #endregion

        #region Columns defining and manipulation
        /// <summary>
        /// Column identifies
        /// </summary>
        public enum ColumnIds
        {
            /// <summary>
            /// Icon
            /// </summary>
            Icon,
            /// <summary>
            /// Hostname
            /// </summary>
            Hostname,
            /// <summary>
            /// LastConnectDate
            /// </summary>
            LastConnectDate,
            /// <summary>
            /// Description
            /// </summary>
            Desc,
            /// <summary>
            /// ApprovedCollector
            /// </summary>
            ApprovedCollector,
            /// <summary>
            /// Unknown (undefined) collector
            /// </summary>
            UnknownCollector,
            /// <summary>
            /// Detect
            /// </summary>
            Detect,
            /// <summary>
            /// Eval
            /// </summary>
            Eval,
            /// <summary>
            /// NetScanActive
            /// </summary>
            NetScanActive,
            /// <summary>
            /// Checkbox Select
            /// </summary>
            cCheckBoxSelect
        };
        /// <summary>
        /// Returns whether the initial select is empty
        /// </summary>
        /// <returns></returns>
        public override bool EmptyInitialSelect()
        {
            return true;
        }

        /// <summary>
        /// Loads grid default state
        /// </summary>
        public override void LoadDefaultState()
        {
            // The default layout comes from a localized state string, so it can differ per
            // language.
            LoadState(GetStateString(Localization.Admin_Servers_StateString), null);
        }
        /// <summary>
        /// Initializes callback select response
        /// </summary>
        public override SelectCallbackResponse InitialSelect(System.Web.Mvc.ControllerContext ctx)
        {
            // The initial select runs synchronously, while the "select" callback runs
            // asynchronously.
            ServersSelectResponse scr = new ServersSelectResponse(this, ctx);
            scr.Execute();
            return scr;
        }
        /// <summary>
        /// Gets grid callback select response
        /// </summary>
        public override SelectCallbackResponse GetSelCallRes(CallbackModel model, System.Web.Mvc.ControllerContext ctx)
        {
            // Unlike InitialSelect, this returns the response without executing it.
            return new ServersSelectResponse(model, this, ctx);
        }
        /// <summary>
        /// Handles grid row ccallback
        /// </summary>
        public override async Task<CallbackResponse> HandleCallbackAsync(CallbackModel model, System.Web.Mvc.ControllerContext ctx)
        {
            CallbackResponse response = null;
            // A missing model gives no response at all rather than an error.
            if (model == null) return null;

            // Only the "select" callback is handled; any other callback name returns null.
            switch (model.callback)
            {
                case "select":
                    response = new ServersSelectResponse(model, this, ctx);
                    await response.ExecuteAsync();
                    break;
            }

            return response;
        }
        /// <summary>
        /// Watches row and sets color or returns null (nothing changes)
        /// </summary>
        /// <param name="rowData"></param>
        /// <param name="ctx"></param>
        /// <returns></returns>
        public override string RowClass(IDictionary<string, object> rowData, System.Web.Mvc.ControllerContext ctx)
        {
            string css = "";
            // The cast needs a non-null bit in ApprovedCollector. Only forbidden rows get the
            // extra class; approved rows get an empty string.
            if (!(bool)rowData["ApprovedCollector"]) //forbidden
                css += "grid-ticket-closed ";
            return css;
        }
        /// <summary>
        /// Gets CustomViewParameters by column name
        /// </summary>
        /// <param name="dbColumn">Db column name</param>
        /// <param name="rowData">Complete row data</param>
        /// <returns></returns>
        public override Dictionary<string, object> CustomViewParameters(string dbColumn, IDictionary<string, object> rowData, System.Web.Mvc.ControllerContext ctx)
        {
            UrlHelper helper = new UrlHelper(ctx.RequestContext);
            switch (dbColumn)
            {
                case "Icon":
                    Dictionary<string, object> dict = new Dictionary<string, object>();
                    List<Tuple<string, string, string>> icons = new List<Tuple<string, string, string>>(); //<name, color, desc>
                    // Unknown is checked first, so an unknown server that is also not approved
                    // shows only the help icon. An approved, known server gets one all-null entry
                    // rather than an empty list.
                    if ((bool)rowData["Unknown"])
                        icons.Add(new Tuple<string, string, string>("Help", "fabric-icon__black", Localization.UnknownServer));
                    else if (!(bool)rowData["ApprovedCollector"])
                        icons.Add(new Tuple<string, string, string>("StatusCircleBlock", "fabric-icon__red", Localization.ForbiddenServer));
                    else
                        icons.Add(new Tuple<string, string, string>(null, null, null));
                    dict.Add("showText", false);
                    dict.Add("icons", icons);
                    return dict;
            }
            // Every column except Icon uses the base view parameters.
            return base.CustomViewParameters(dbColumn, rowData, ctx);
        }
        /// <summary> Declares datagrid columns. </summary>
        public override void DeclareColumns()
        {
            //Checkbox
            AddCheckboxColumn<ColumnIds>(ColumnIds.cCheckBoxSelect,
                ColumnDefinition.EGridListHeaderDataFlag.gccfNoFilter |
                ColumnDefinition.EGridListHeaderDataFlag.gccfAlignCenter |
                ColumnDefinition.EGridListHeaderDataFlag.gccfPermanentCheckbox);
            //Data
            AddDbColumn(Localization.Icon, ColumnIds.Icon, System.Data.SqlDbType.NVarChar, "~/Views/Shared/Grid/Cells/FabricIconStringCell.cshtml",
                ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);
            AddDbColumn(Localization.Hostname, ColumnIds.Hostname, System.Data.SqlDbType.NVarChar, null,
                ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);
            AddDbColumn(Localization.LastConnectionDate, ColumnIds.LastConnectDate, System.Data.SqlDbType.DateTime, null,
                ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignRight);
            AddDbColumn(Localization.Description, ColumnIds.Desc, System.Data.SqlDbType.NVarChar, null,
                ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);
            AddDbColumn(Localization.Allowed, ColumnIds.ApprovedCollector, System.Data.SqlDbType.Bit, null,
                ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);
            AddDbColumn(Localization.Detect, ColumnIds.Detect, System.Data.SqlDbType.Bit, null,
                ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);
            AddDbColumn(Localization.Evaluation, ColumnIds.Eval, System.Data.SqlDbType.Bit, null,
                ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);
            AddDbColumn(Localization.NetScan, ColumnIds.NetScanActive, System.Data.SqlDbType.Bit, null,
                ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);
            // Unknown and ApprovedCollector must stay declared as data columns, because RowClass
            // and CustomViewParameters read them from every row by name and cast them to bool.
            AddDataColumn("Unknown");
            AddDataColumn("ApprovedCollector");
            AddDataColumn("id", true);
        }
        /// <summary>
        /// Returns default sorting expression
        /// </summary>
        /// <returns></returns>
        public override string DefaultSortExpression()
        {
            // Used when no sort is stored in the grid state.
            return "Hostname ASC";
        }
        #endregion

        /// <summary>
        /// response
        /// </summary>
        public class ServersSelectResponse : SelectCallbackResponse
        {
            /// <summary>
            /// constructor
            /// </summary>
            public ServersSelectResponse(ServersGrid grid, System.Web.Mvc.ControllerContext ctx)
                : base(grid, ctx)
            {
            }
            /// <summary>
            /// copy constructor
            /// </summary>
            public ServersSelectResponse(CallbackModel model, ServersGrid grid, System.Web.Mvc.ControllerContext ctx)
                : base(model, grid, ctx)
            {
            }
            /// <summary>
            /// Format response query. Will be override on each response.
            /// </summary>
            /// <returns>Query to database</returns>
            protected override void FormatQuery()
            {
                // Unknown servers get null rather than false in Detect, Eval and NetScanActive, so
                // their schedule columns show no value. Detect is 1 when DetCntAtOnce is non-zero
                // and Eval when DetEvalCntAtOnce is non-zero. The [Default] row and rows with
                // IsMimerexService set are never listed. Icon is an empty placeholder whose
                // content comes from CustomViewParameters.
                _query = @"
select
    '' as Icon,
	id,
	Hostname,
	LastConnectDate,
	[Desc],
	ApprovedCollector,
	Unknown,
	cast(case when Unknown=1 then null else case when DetCntAtOnce!=0 then 1 else 0 end end as bit) Detect,
	cast(case when Unknown=1 then null else case when DetEvalCntAtOnce!=0 then 1 else 0 end end as bit) Eval,
	cast(case when Unknown=1 then null else NetScanActive end as bit) NetScanActive 
from [Server]
where [Default]=0 and [IsMimerexService] = 0
";
            }
        }
    }
}
