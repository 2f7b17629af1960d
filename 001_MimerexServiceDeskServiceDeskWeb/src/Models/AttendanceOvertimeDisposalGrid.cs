/*
 * Lists a person's overtime disposals that have not been removed, with hours, date, notes and the
 * name of the person who recorded each entry, newest date first by default. The query reads
 * PersonId from the grid when it runs, so the owner must set it first. AttendanceOvertimeDisposal
 * does so after it builds the grid with the parameterless constructor. The dictionary constructor
 * rebuilds the grid from callback data, using the PersonId and CanAddOvertimeDisposal keys that
 * InitialSelect stores.
 */
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Grid;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Grid.Callbacks;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;
using Dapper;
using System;
using System.Collections.Generic;
using System.Data;
using System.Threading.Tasks;
using System.Web.Mvc;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models
{
    public class AttendanceOvertimeDisposalGrid : WebGrid
    {
        public static string ProfileName = $"Console\\AttendanceOvertimeDisposalList";
        public int PersonId;
        /// <summary>
        /// Not evaluated in this class; it is set by the owner and passed back through the callback
        /// parameters.
        /// </summary>
        public bool CanAddOvertimeDisposal;

        /// <summary>
        /// Overrides the base default and returns true for every instance.
        /// </summary>
        public override bool EmptyInitialSelect()
        {
            return true;
        }

        /// <summary>
        /// Each key must be present and parseable; Boolean.Parse takes the "True"/"False" written
        /// by InitialSelect.
        /// </summary>
        public AttendanceOvertimeDisposalGrid(Dictionary<string, string> additionalData) : base(ProfileName)
        {
            PersonId = Int32.Parse(additionalData["PersonId"]);
            CanAddOvertimeDisposal = Boolean.Parse(additionalData["CanAddOvertimeDisposal"]);
            AllowHighlight = true;
            ShowViews = false;

            DeclareColumns();
        }

        /// <summary>
        /// Leaves PersonId at 0 and CanAddOvertimeDisposal false until the caller assigns them.
        /// </summary>
        public AttendanceOvertimeDisposalGrid() : base(ProfileName)
        {
            AllowHighlight = true;
            ShowViews = false;
            DeclareColumns();
        }

        public override void LoadDefaultState()
        {
            var stateStr = LoadDefaultStateFromDefaultProfile();

            if (stateStr == null)
            {
                // The built-in layout is used only when the profile yields no state.
                stateStr = @"#cpp:<State><GridCtrl TreeVisible=/q0/q TreeWidth=/q0/q AutoRefresh=/q0/q AutoRefreshPeriod=/q0/q FindFlags=/q0/q><View View=/qProplacene prescasy/q ViewTemplateId=/q-1/q Filter=/q0/q Selected=/q1/q><Column ColumnId=/q0/q Visible=/q1/q Width=/q130/q SortOrder=/q-1/q //><Column ColumnId=/q1/q Visible=/q1/q Width=/q133/q SortOrder=/q1/q SortAsc=/q0/q //><Column ColumnId=/q2/q Visible=/q1/q Width=/q485/q SortOrder=/q-1/q //><Column ColumnId=/q3/q Visible=/q1/q Width=/q159/q SortOrder=/q-1/q //><Column ColumnId=/q-1/q Visible=/q0/q Width=/q0/q //><//View><//GridCtrl><//State>;";
            }

            LoadState(GetStateString(stateStr), null);
        }

        /// <summary>
        /// All four visible columns are sortable, which suits the "Date DESC" default sort; id and
        /// PersonId travel as hidden row data.
        /// </summary>
        public override void DeclareColumns()
        {
            AddColumn(Localization.NumberOfHours, "Hours", SqlDbType.Float, null, ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);
            AddColumn(Localization.Date, "Date", SqlDbType.DateTime, "Grid/Cells/DateTimeCell", ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignRight);
            AddColumn(Localization.Notes, "Notes", SqlDbType.NVarChar, null, ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);
            AddColumn(Localization.InsertedBy, "sPerson", SqlDbType.NVarChar, null, ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);
            AddCheckboxColumn();
            AddDataColumn(@"id", true);
            AddDataColumn(@"PersonId", false);
        }

        public override Dictionary<string, object> CustomViewParameters(
            string dbColumn,
            IDictionary<string, object> rowData,
            ControllerContext ctx
        ){


            // Only the date cell gets custom parameters: its value and the short date format "d",
            // with no weekday, unlike the month report.
            if (dbColumn == "Date")
            {
                return new Dictionary<string, object>()
                {
                    { @"formatDate", "d" },         
                    { @"value", rowData["Date"] }
               
                };
            }
         
            

            return base.CustomViewParameters(dbColumn, rowData, ctx);
        }
     
        public override string DefaultSortExpression()
        {
            return "Date DESC";
        }

        public class AttendanceOvertimeDisposalSelectResponse : SelectCallbackResponse
        {
            public AttendanceOvertimeDisposalSelectResponse(AttendanceOvertimeDisposalGrid grid, ControllerContext ctx) :
                base(grid, ctx)
            {

            }

            public AttendanceOvertimeDisposalSelectResponse(CallbackModel model, AttendanceOvertimeDisposalGrid grid, ControllerContext ctx) :
                base(model, grid, ctx)
            { }

            protected override void FormatQuery()
            {
                // Removed entries keep their row with RemovedDate set and are filtered out here;
                // the inner join also drops any entry whose CreatedByPersonId has no tPerson row.
                _query = @"
                    SELECT 
                        wod.id,
                        wod.PersonId,
	                    tp.sPerson,
	                    wod.Hours, 
	                    wod.Date,
	                    wod.Notes
                    FROM 
	                    WorkOvertimeDisposal wod
	                    JOIN tPerson tp on wod.CreatedByPersonId = tp.iPersonId
                    WHERE wod.PersonId = @personId AND wod.RemovedDate IS NULL";
                // Read from the grid at query time, so it reflects whatever PersonId holds when
                // the select runs.
                _whereParameters.Add("personId", ((AttendanceOvertimeDisposalGrid)_grid).PersonId, DbType.Int32);



            }
        }

        public override SelectCallbackResponse InitialSelect(ControllerContext ctx)
        {
            var sel = new AttendanceOvertimeDisposalSelectResponse(this, ctx);
            sel.Execute();
            // Stores these under the keys the dictionary constructor parses, so later callbacks
            // can rebuild the grid with the same person and permission.
            sel.AdditionalParameters["PersonId"] = PersonId.ToString();
            sel.AdditionalParameters["CanAddOvertimeDisposal"] = CanAddOvertimeDisposal.ToString();
            return sel;
        }

        public override SelectCallbackResponse GetSelCallRes(
            CallbackModel model,
            ControllerContext ctx
        ){
            return new AttendanceOvertimeDisposalSelectResponse(model, this, ctx);
        }

        public override async Task<CallbackResponse> HandleCallbackAsync(
            CallbackModel model,
            ControllerContext ctx
        ){

            CallbackResponse resp = null;

            if (model == null)
            {
                return null;
            }

            // Only "select" is handled; a null model or any other callback name returns null.
            if (model.callback == "select")
            {
                resp = new AttendanceOvertimeDisposalSelectResponse(model, this, ctx);
                await resp.ExecuteAsync();
            }           
         
            return resp;
        }
    }
}
