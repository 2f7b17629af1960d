/*
 * Defines the grid that lists colleagues who have a current workload, with each one's start of
 * current work, today's work time and note. The declared columns use database names that match the
 * aliases in the nested response's SQL. That response builds the query for both the first load and
 * later select callbacks. The worker column is rendered as a portrait cell using the hidden
 * liPersonId and PersonPortraitHash data columns.
 */
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Common;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Grid.Callbacks;
using Dapper;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using System.Web;
using System.Web.Mvc;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Grid
{
    public class AttendanceColleaguesGrid : WebGrid
    {
        /// <summary>
        /// Both constructors use the same grid path, hide views and declare the columns
        /// immediately.
        /// </summary>
        public AttendanceColleaguesGrid(Dictionary<string, string> additionalData)
            : base("Console\\AttendanceColleaguesList")
        {
            this.ShowViews = false;
            DeclareColumns();
        }

        public AttendanceColleaguesGrid() : base("Console\\AttendanceColleaguesList")
        {
            this.ShowViews = false;
            DeclareColumns();
        }

        public override void LoadDefaultState()
        {
            // The built-in state string is the fallback when the default profile holds none;
            // either one is converted by GetStateString before loading.
            string state = LoadDefaultStateFromDefaultProfile();
            if (state == null)
            {
                state = "#cpp:<State><GridCtrl TreeVisible=/q0/q TreeWidth=/q0/q AutoRefresh=/q0/q AutoRefreshPeriod=/q0/q FindFlags=/q0/q><View View=/qAttendanceColleagues/q ViewTemplateId=/q-1/q Filter=/q0/q Selected=/q1/q><Column ColumnId=/q0/q Visible=/q1/q Width=/q189/q SortOrder=/q1/q SortAsc=/q1/q //><Column ColumnId=/q1/q Visible=/q1/q Width=/q213/q SortOrder=/q-1/q //><Column ColumnId=/q2/q Visible=/q1/q Width=/q227/q SortOrder=/q-1/q //><Column ColumnId=/q3/q Visible=/q1/q Width=/q752/q SortOrder=/q-1/q //><Column ColumnId=/q-1/q Visible=/q0/q Width=/q0/q //><//View><//GridCtrl><//State>;";
            }
            base.LoadState(WebGrid.GetStateString(state), null);
        }

        public override void DeclareColumns()
        {
            this.AddColumn(Resources.Localization.Employee, "worker", SqlDbType.NVarChar, "~/Views/Shared/Grid/Cells/PortraitCell.cshtml",
                ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);
            this.AddColumn(Resources.Localization.CurrentWorkStartedAt, "StartWork", SqlDbType.NVarChar, null,
                ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);
            this.AddColumn(Resources.Localization.TodayWorkTime, "WorkTime", SqlDbType.NVarChar, null,
                ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);
            this.AddColumn(Resources.Localization.Notes, "Note", SqlDbType.NVarChar, null,
                ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);
            // Data columns travel with each row without being shown; CustomViewParameters reads
            // them to build the portrait.
            this.AddDataColumn("liPersonId");
            this.AddDataColumn("PersonPortraitHash");
        }

        public override string DefaultSortExpression()
        {
            // Matches the worker alias in the query, so rows are ordered by person name.
            return "worker ASC";
        }

        /// <summary>
        /// The first load runs the select synchronously, while later requests go through
        /// HandleCallbackAsync.
        /// </summary>
        public override SelectCallbackResponse InitialSelect(ControllerContext ctx)
        {
            AttendanceColleaguesSelectResponse response = new AttendanceColleaguesSelectResponse(this, ctx);
            response.Execute();
            return response;
        }

        /// <summary>
        /// Only the worker column gets portrait data, built from the row's person id, name and
        /// portrait hash; other columns fall back to the base parameters.
        /// </summary>
        public override Dictionary<string, object> CustomViewParameters(string dbColumn, IDictionary<string, object> rowData, ControllerContext ctx)
        {
            if (dbColumn == "worker")
            {
                return PortraitModel.GetPortraitCellData(rowData["liPersonId"], rowData["worker"], rowData["PersonPortraitHash"], DisplayOptions.ShowTiles, true);
            }
            return base.CustomViewParameters(dbColumn, rowData, ctx);
        }

        #region Callbacks

        public override SelectCallbackResponse GetSelCallRes(CallbackModel model, ControllerContext ctx)
        {
            return new AttendanceColleaguesSelectResponse(model, this, ctx);
        }

        public override async Task<CallbackResponse> HandleCallbackAsync(CallbackModel model, ControllerContext ctx)
        {
            CallbackResponse resp = null;

            // A null model, or any callback other than select, yields a null response.
            if (model == null)
                return null;

            if (model.callback == "select")
            {
                resp = new AttendanceColleaguesSelectResponse(model, this, ctx);
                await resp.ExecuteAsync();
            }
            return resp;
        }

        #endregion Callbacks

        public class AttendanceColleaguesSelectResponse : SelectCallbackResponse
        {
            public AttendanceColleaguesSelectResponse(AttendanceColleaguesGrid grid, ControllerContext ctx) : base(grid, ctx) { }

            public AttendanceColleaguesSelectResponse(CallbackModel model, AttendanceColleaguesGrid grid, ControllerContext ctx) : base(model, grid, ctx) { }

            protected override void FormatQuery()
            {
                // The inner query lists each person once who has a tWorkLoad row started by now
                // and not yet ended; a null dEnd counts as open because it is replaced with a date
                // one month ahead. The time zone passed to the SQL functions is the person's
                // TimeZone or, when that is null, the DefaultTimeZone property. The note comes
                // from an open tWorkTime row (dStop null) started by now and is empty when there
                // is none.
                _query = "select \r\n\tp.liPersonId, \r\n    PersonPortraitHash,\r\n\ttPerson.sPerson worker,\r\n\tdbo.fnStartWorkTime(GETUTCDATE(), isnull(tPerson.TimeZone, (select sPropertyValue from tProperty where sProperty='DefaultTimeZone')), p.liPersonId) StartWork,\r\n\tdbo.fnWorkTimeToday(GETUTCDATE(), isnull(tPerson.TimeZone, (select sPropertyValue from tProperty where sProperty='DefaultTimeZone')), p.liPersonId) WorkTime,\t\r\n\tisnull(n.mNotes,'') Note\t\r\nfrom( select \r\n\t\t\tdistinct liPersonId\r\n\t\tfrom tWorkLoad \r\n\t\twhere dStart<=GETUTCDATE() AND\r\n\t\t\t\tISNULL(dEnd,DATEADD(MM,1,GETUTCDATE()))>=GETUTCDATE()) as p\r\nleft join tPerson on tPerson.iPersonId=p.liPersonId \r\nleft join tWorkTime n on p.liPersonId = n.liPersonId and n.dStart is not null and dStart<=GETUTCDATE() and \r\nisnull(dStop,GETUTCDATE())>=dbo.fnLastLocalMidnightUtc(GETUTCDATE(), isnull(tPerson.TimeZone, (select sPropertyValue from tProperty where sProperty='DefaultTimeZone'))) and dStop is null";
            }
        }
    }
}
