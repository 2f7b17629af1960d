/*
 * Declares the settings grid that shows name/value pairs from tProperty, limited to the properties
 * listed in AdvancedModel.EditableProperties. Each value is one string assembled from whichever
 * typed value column holds data. The constructor applies the localized default state directly and
 * hides views. The first load and "select" callbacks both go through AdvancedSelectResponse, which
 * builds the SQL.
 */
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Attributes;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Grid;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Grid.Callbacks;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using System.Web.Mvc;
using static Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Grid.ColumnDefinition;
using static Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Grid.WebGrid;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Admin.Settings
{
    [AccessAuthorize(Roles = "Administrator, SettingsManager")]
    public class AdvancedGrid : WebGrid
    {
        public const string PROFILE_NAME = @"Admin\AdvancedGrid";

        public enum ColumnIds
        {
            Name,
            Value,
            CheckBoxSelect    
        }

        /// <summary>
        /// Unlike the other grids here, this one calls LoadDefaultState instead of LoadState, so
        /// every new instance starts from the default state string.
        /// </summary>
        public AdvancedGrid() : base(PROFILE_NAME)
        {
            AllowHighlight = true;
            ShowViews = false;
            DeclareColumns();
            LoadDefaultState();
        }

        /// <summary>
        /// additionalData is ignored; the list of rows depends only on
        /// AdvancedModel.EditableProperties.
        /// </summary>
        public AdvancedGrid(Dictionary<string, string> additionalData) : this() { }

        public override bool EmptyInitialSelect()
        {
            return true;
        }

        public override void LoadDefaultState()
        {
            LoadState(GetStateString(Localization.Admin_Settings_Advanced_StateString));
        }

        /// <summary>
        /// The first load runs the query at once with Execute, whereas GetSelCallRes returns a
        /// response that has not been executed.
        /// </summary>
        public override SelectCallbackResponse InitialSelect(ControllerContext ctx)
        {
            var response = new AdvancedSelectResponse(this, ctx);

            response.Execute();

            return response;
        }

        public override SelectCallbackResponse GetSelCallRes(CallbackModel model, ControllerContext ctx)
        {
            return new AdvancedSelectResponse(model, this, ctx);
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
                resp = new AdvancedSelectResponse(model, this, ctx);
                await resp.ExecuteAsync();
            }

            return resp;
        }

        public override void DeclareColumns()
        {
            AddCheckboxColumn(
                ColumnIds.CheckBoxSelect,
                EGridListHeaderDataFlag.gccfNoFilter |
                EGridListHeaderDataFlag.gccfAlignCenter |
                EGridListHeaderDataFlag.gccfPermanentCheckbox);

            AddDbColumn(Localization.Name, ColumnIds.Name, SqlDbType.NVarChar, null, EGridListHeaderDataFlag.gccfSortable | EGridListHeaderDataFlag.gccfAlignLeft);
            AddDbColumn(Localization.Value, ColumnIds.Value, SqlDbType.NVarChar, null, EGridListHeaderDataFlag.gccfSortable | EGridListHeaderDataFlag.gccfAlignLeft);

            this.AddDataColumn("id", true);
        }

        public override string DefaultSortExpression()
        {
            return $@"[{ColumnIds.Name}] ASC";
        }

        public class AdvancedSelectResponse : SelectCallbackResponse
        {
            public AdvancedSelectResponse(AdvancedGrid grid, ControllerContext ctx) : base(grid, ctx)
            {

            }

            public AdvancedSelectResponse(CallbackModel model, AdvancedGrid grid, ControllerContext ctx) : base(model, grid, ctx)
            {

            }

            protected override void FormatQuery()
            {
                // CONCAT treats NULL as an empty string, so Value shows only the non-null typed
                // columns. For example, with iPropertyValue 30 and the rest null, Value is "30"; a
                // bit becomes "1" or "0". The IN list is built by joining each DbName in quotes:
                // names A and B give ('A','B'). An empty list gives (''), which only matches a
                // property named with an empty string.
                _query = $@"
                    select 
                        id,
	                    sProperty [Name],
	                    concat(sPropertyValue, CAST(bPropertyValue AS VARCHAR), CAST(iPropertyValue AS VARCHAR), CAST(nPropertyValue AS VARCHAR), CAST(dPropertyValue AS VARCHAR)) AS [Value]
                    from tProperty
                    where sProperty in ('{String.Join("','", AdvancedModel.EditableProperties.Select(p => p.DbName))}')
                    ";
            }
        }
    }
}
