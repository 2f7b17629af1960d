/*
 * Lists one person's work-load periods (start, adjusted end, hours per day) in a web grid limited
 * to administrator, settings-manager and contact-manager roles. Each constructor fixes the person
 * id, enables highlighting and click-through, declares the columns and then loads saved state.
 * Data reaches the grid through WorkLoadsSelectResponse: InitialSelect runs it synchronously for
 * the first render, while later "select" callbacks create and run it asynchronously. The response
 * builds a parameterized query against tWorkLoad filtered by the grid's PersonId.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Threading.Tasks;
using System.Web.Mvc;
using Resources = Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Attributes;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Grid;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Grid.Callbacks;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Users
{
    [AccessAuthorize(Roles = "Administrator, SettingsManager, ContactManager")]
    public class WorkLoadsGrid : WebGrid
    {
        public const string PROFILE_NAME = "Hd\\PersonAttendanceCtrl";

        /// <summary>
        /// Stays 0 when the dictionary constructor gets no usable PersonId; the select response
        /// binds this value into the SQL filter.
        /// </summary>
        public int PersonId { get; private set; } = 0;

        public WorkLoadsGrid() : base(PROFILE_NAME)
        {
            AllowHighlight = true;
            AllowClickToUrl = true;
            DeclareColumns();
            LoadState();
        }

        public WorkLoadsGrid(Dictionary<string, string> additionalData) : base(PROFILE_NAME)
        {
            // A missing key or a non-integer value such as "abc" yields 0 rather than an
            // exception.
            PersonId = (additionalData.ContainsKey("PersonId") && int.TryParse(additionalData["PersonId"], out int _personId)) ? _personId : 0;
            AllowHighlight = true;
            AllowClickToUrl = true;
            DeclareColumns();
            LoadState();
        }

        public WorkLoadsGrid(int personId) : base(PROFILE_NAME)
        {
            PersonId = personId;
            AllowHighlight = true;
            AllowClickToUrl = true;
            DeclareColumns();
            LoadState();
        }

        public enum ColumnIds
        {
            dStart,
            dEnd,
            iWorkHoursPerDay,
            cCheckBoxSelect
        }
        public override bool EmptyInitialSelect() => true;

        public override void LoadDefaultState() => LoadState(GetStateString(Localization.Admin_UsersWorkLoads_StateString), null);
        public override SelectCallbackResponse InitialSelect(ControllerContext ctx)
        {
            // PersonId is carried as a string in AdditionalParameters, but the query itself reads
            // it back from the grid, not from this dictionary.
            var res = new WorkLoadsSelectResponse(this, ctx) 
            { 
                AdditionalParameters = 
                { 
                    ["PersonId"] = PersonId.ToString()
                } 
            };
            res.Execute();

            return res;
        }

        public override SelectCallbackResponse GetSelCallRes(CallbackModel model, ControllerContext ctx) => new WorkLoadsSelectResponse(model, this, ctx);

        public override async Task<CallbackResponse> HandleCallbackAsync(CallbackModel model, ControllerContext ctx)
        {
            CallbackResponse resp = null;
            if (model == null) return null;

            // Only the "select" callback is handled; any other name returns null, as does a null
            // model.
            if (model.callback == "select")
            {
                resp = new WorkLoadsSelectResponse(model, this, ctx);
                await resp.ExecuteAsync();
            }
            return resp;
        }

        public override Dictionary<string, object> CustomViewParameters(string dbColumn, IDictionary<string, object> rowData, ControllerContext ctx)
        {
            // Start and end dates get a formatWithoutTime entry passed to the DateTimeCell view;
            // every other column falls through to the base handling.
            if(dbColumn == ColumnIds.dStart.ToString() || dbColumn == ColumnIds.dEnd.ToString())
            {
                return new Dictionary<string, object>()
                {
                    { "value", rowData[dbColumn] },
                    { "formatWithoutTime", null }
                };
            }

            return base.CustomViewParameters(dbColumn, rowData, ctx);
        }

        public override void DeclareColumns()
        {
            AddDbColumn(Localization.WorkLoadStarted, ColumnIds.dStart, SqlDbType.DateTime,
                "~/Views/Shared/Grid/Cells/DateTimeCell.cshtml",
                ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft | ColumnDefinition.EGridListHeaderDataFlag.gccfSortable);

            AddDbColumn(Localization.EndedToDay, ColumnIds.dEnd, SqlDbType.DateTime,
                "~/Views/Shared/Grid/Cells/DateTimeCell.cshtml",
                ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft | ColumnDefinition.EGridListHeaderDataFlag.gccfSortable);

            AddDbColumn(Localization.WorkLoadHoursPerDay, ColumnIds.iWorkHoursPerDay, SqlDbType.Int, null, ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft | ColumnDefinition.EGridListHeaderDataFlag.gccfSortable);

            // The row key is registered as a data column rather than a declared display column,
            // and DefaultSortExpression orders rows by it ascending.
            AddDataColumn("iWorkLoadId", true);
        }

        public override string DefaultSortExpression() => "iWorkLoadId ASC";

        public class WorkLoadsSelectResponse : SelectCallbackResponse
        {
            public WorkLoadsSelectResponse(WorkLoadsGrid grid, ControllerContext ctx) : base(grid, ctx) { }
            public WorkLoadsSelectResponse(CallbackModel model, WorkLoadsGrid grid, ControllerContext ctx) : base(model, grid, ctx) { }

            protected override void FormatQuery()
            {
                // dEnd-1 subtracts one day from the stored end under SQL Server datetime
                // arithmetic, so an end stored as the midnight that starts a day is shown as the
                // previous day, in line with the EndedToDay column label.
                _query = $"SELECT iWorkLoadId, dStart, dEnd-1 dEnd, iWorkHoursPerDay FROM tWorkLoad WHERE liPersonId = @personId";
                // Binding PersonId as an Int32 parameter keeps it out of the SQL text; a grid
                // built without a person id filters on 0.
                _whereParameters.Add("personId", ((WorkLoadsGrid)_grid).PersonId, DbType.Int32);
            }
        }
    }
}
