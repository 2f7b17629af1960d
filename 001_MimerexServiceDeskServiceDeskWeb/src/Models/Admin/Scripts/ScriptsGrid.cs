/*
 * Defines an admin grid that lists the scripts of one application and is open only to the roles
 * named on the class. The grid's AppId fills the @appId parameter of the select query, and
 * InitialSelect echoes it in the response so the dictionary constructor can restore it. Each row's
 * IsCompilable and Warning values drive both the State text computed in SQL and the icon chosen in
 * CustomViewParameters.
 */
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Attributes;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Grid;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Grid.Callbacks;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;
using System;
using System.Collections.Generic;
using System.Data;
using System.Threading.Tasks;
using System.Web.Mvc;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Admin.Scripts
{
    [AccessAuthorize(Roles = "CustomApplicationsManager, Administrator")]
    public class ScriptsGrid : WebGrid
    {
        public const string PROFILE_NAME = "Admin\\CustomScriptsList";

        /// <summary>
        /// Stays 0 unless a constructor or the AppId entry sets it. With 0, the query returns only
        /// scripts whose AppId is 0.
        /// </summary>
        public int AppId { get; set; }

        public enum ColumnIds
        {
            id,
            AppId,
            Name,
            IsCompilable,
            LastChanged,
            IsLibCode,
            State
        }

        public ScriptsGrid() : base(PROFILE_NAME)
        {
            AllowHighlight = true;
            DeclareColumns();
            LoadState();
        }

        /// <summary>
        /// Sets AppId before declaring columns and loading state, and otherwise matches the
        /// parameterless constructor.
        /// </summary>
        public ScriptsGrid(int appId) : base(PROFILE_NAME)
        {
            AppId = appId;
            
            AllowHighlight = true;
            DeclareColumns();
            LoadState();
        }

        public ScriptsGrid(Dictionary<string, string> additionalData) : base(PROFILE_NAME)
        {
            AllowHighlight = true;

            // A missing AppId key leaves AppId at 0. A value that is present but not numeric makes
            // int.Parse throw FormatException.
            if (additionalData.ContainsKey("AppId"))
            {
                AppId = int.Parse(additionalData["AppId"]);
            }

            DeclareColumns();
            LoadState();
        }

        public override bool EmptyInitialSelect()
        {
            return true;
        }

        public override void LoadDefaultState()
        {
            this.LoadState(GetStateString(Localization.Admin_Scripts_StateString));
        }

        public override SelectCallbackResponse InitialSelect(ControllerContext ctx)
        {
            var res = new ScriptsSelectResponse(this, ctx);
            res.Execute();

            // Written after Execute, under the same AppId key that the dictionary constructor
            // reads.
            res.AdditionalParameters["AppId"] = AppId.ToString();

            return res;
        }

        public override SelectCallbackResponse GetSelCallRes(CallbackModel model, ControllerContext ctx)
        {
            return new ScriptsSelectResponse(model, this, ctx);
        }

        public override async Task<CallbackResponse> HandleCallbackAsync(CallbackModel model, ControllerContext ctx)
        {
            CallbackResponse resp = null;

            // A null model returns null, as does any callback other than "select".
            if (model == null)
                return null;

            if (model.callback == "select")
            {
                resp = new ScriptsSelectResponse(model, this, ctx);
                await resp.ExecuteAsync();
            }

            return resp;
        }

        public override void DeclareColumns()
        {
            // State is shown first and rendered as an icon-and-text cell by FabricIconStringCell.
            AddDbColumn(Localization.State, ColumnIds.State, SqlDbType.NVarChar, "~/Views/Shared/Grid/Cells/FabricIconStringCell.cshtml", ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);
            AddDbColumn(Localization.Name, ColumnIds.Name, SqlDbType.NVarChar, null, ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);
            AddDbColumn(Localization.DateOfChange, ColumnIds.LastChanged, SqlDbType.DateTime, null, ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);
            AddDbColumn(Localization.CodeLibrary, ColumnIds.IsLibCode, SqlDbType.Bit, null, ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);


            AddDataColumn("id", true);
            AddDataColumn("AppId", false);
            // IsCompilable and Warning are hidden data columns read by the State cell, and both
            // come from S.* in the query.
            AddDataColumn("IsCompilable", false);
            AddDataColumn("Warning", false);
        }

        public override string DefaultSortExpression()
        {
            return "[Name] ASC";
        }

        public override Dictionary<string, object> CustomViewParameters(string dbColumn, IDictionary<string, object> rowData, ControllerContext ctx)
        {
            var url = new UrlHelper(ctx.RequestContext);

            if (dbColumn == "State")
            {
                var res = new Dictionary<string, object>();
                var icons = new List<Tuple<string, string, string>>();

                var isCompilable = Convert.ToBoolean(rowData["IsCompilable"]);
                var warning = Convert.ToBoolean(rowData["Warning"]);

                // A compile failure outranks a warning: with IsCompilable false and Warning true,
                // only the red error icon is added. A row with neither problem gets no icon.
                if (!isCompilable)
                {
                    icons.Add(new Tuple<string, string, string >("StatusErrorFull", "icon-red", Localization.ScriptCouldntBeCompiled));
                }
                else if (warning)
                {
                    icons.Add(new Tuple<string, string, string >("WarningSolid", "icon-darkYellow", Localization.SomeScriptsHaveWarning));
                }

                // Text is shown only when an icon was added, so healthy rows show neither text nor
                // icon.
                res.Add("showText", (!isCompilable || warning));
                res.Add("icons", icons);

                return res;
            }

            return base.CustomViewParameters(dbColumn, rowData, ctx);
        }

        public class ScriptsSelectResponse : SelectCallbackResponse
        {
            public ScriptsSelectResponse(ScriptsGrid grid, ControllerContext ctx) : base(grid, ctx) { }

            public ScriptsSelectResponse(CallbackModel model, ScriptsGrid grid, ControllerContext ctx) : base(model, grid, ctx) { }

            protected override void FormatQuery()
            {
                // The order of the CASE mirrors the icon precedence, and healthy rows get a single
                // space. Single quotes in the labels are doubled so they stay valid SQL literals.
                _query = @"
select 
S.*,
case
when S.IsCompilable = 0 then '" + Localization.ScriptCouldntBeCompiled?.Replace("'", "''") + @"'
when S.Warning = 1 then '" + Localization.SomeScriptsHaveWarning?.Replace("'", "''") + @"'
else  ' '
end State
from Apps.Script S
where AppId = @appId
";
                // AppId goes in as a typed Int32 parameter rather than as text, filling the @appId
                // placeholder in the query.
                _whereParameters.Add("appId", ((ScriptsGrid)_grid).AppId, DbType.Int32);
            }
        }
    }
}
