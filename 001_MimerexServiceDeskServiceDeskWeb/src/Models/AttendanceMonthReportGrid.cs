/*
 * Builds a month attendance grid for one person, with one row per day, a date column and a records
 * column whose cell comes from work intervals and time-offs rather than from the SQL row. Rows
 * come from the table function ftAttendanceMonthReport, queried with month, year, the viewed
 * person and the logged-in person. The person's intervals and time-offs for the month are fetched
 * once per grid instance. CustomViewParameters then filters them for each row, using the day
 * bounds the query returns. InitialSelect stores the constructor arguments as additional
 * parameters under the keys the dictionary constructor parses, so the grid can be rebuilt from a
 * callback.
 */
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Grid;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Grid.Callbacks;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;
using Dapper;
using Dapper.Contrib.Extensions;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Threading.Tasks;
using System.Web.Mvc;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models
{
    public class AttendanceMonthReportGrid : WebGrid
    {
        /// <summary>
        /// Profile key passed to the base WebGrid by both constructors.
        /// </summary>
        public static string ProfileName = $"Console\\AttendanceMonthReportList";
        /// <summary>
        /// Query inputs: FormatQuery reads them through the grid reference, and personId also
        /// drives the per-row interval filter, so they must hold their final values before the
        /// first select.
        /// </summary>
        public int personId;
        public int month;
        public int year;
        public bool insertWork;
        public bool insertTimeOff;

        /// <summary>
        /// Loaded on first access and kept for the life of the grid, so every row reuses one fetch
        /// instead of querying per day; changing personId, month or year after the first access
        /// does not reload it.
        /// </summary>
        private IEnumerable<tWorkTime> _allIntervals = null;
        public IEnumerable<tWorkTime> AllIntervals
        {
            get
            {
                if (_allIntervals == null)
                {
                    _allIntervals = tWorkTime.Get(personId, month, year);
                }
                return _allIntervals;
            }
        }

        /// <summary>
        /// Same lazy, per-instance caching as the intervals; each row then picks its entries by
        /// date.
        /// </summary>
        private IEnumerable<tTimeOff> _timeOff = null;
        public IEnumerable<tTimeOff> AllTimeOffs
        {
            get
            {
                if (_timeOff == null)
                {
                    _timeOff = tTimeOff.Get(personId, month, year);
                }
                return _timeOff;
            }
        }

        /// <summary>
        /// Not cached, unlike the two collections above: each access calls GetAll again, and the
        /// records branch of CustomViewParameters reads it once per row.
        /// </summary>
        public IEnumerable<tTimeOffKind> TimeOffKind
        {
            get
            {
                return tTimeOffKind.GetAll();
            }
        }

        /// <summary>
        /// Rebuilds the grid from callback data; a missing key makes the indexer throw
        /// KeyNotFoundException and bad text makes Parse throw FormatException. Boolean.Parse
        /// accepts the "True"/"False" that bool.ToString writes in InitialSelect.
        /// </summary>
        public AttendanceMonthReportGrid(Dictionary<string, string> additionalData) : base(ProfileName)
        {
            personId = Int32.Parse(additionalData["personId"]);
            month = Int32.Parse(additionalData["month"]);
            year = Int32.Parse(additionalData["year"]);
            insertWork = Boolean.Parse(additionalData["insertWork"]);
            insertTimeOff = Boolean.Parse(additionalData["insertTimeOff"]);
            AllowHighlight = true;
            ShowViews = false;

            DeclareColumns();
        }

        public AttendanceMonthReportGrid(int personId, int month, int year, bool insertWork, bool insertTimeOff) : base(ProfileName)
        {
            this.personId = personId;
            this.month = month;
            this.year = year;
            this.insertWork = insertWork;
            this.insertTimeOff = insertTimeOff;
            AllowHighlight = true;
            ShowViews = false;
            DeclareColumns();
        }

        public override void LoadDefaultState()
        {
            // The built-in layout below is used only when the default profile returns no state
            // string.
            var stateStr = LoadDefaultStateFromDefaultProfile();

            if (stateStr == null)
            {
                stateStr = @"#cpp:<State><GridCtrl TreeVisible=/q0/q TreeWidth=/q0/q AutoRefresh=/q0/q AutoRefreshPeriod=/q0/q FindFlags=/q0/q><View View=/qAttendanceMonthReport/q ViewTemplateId=/q-1/q Filter=/q0/q Selected=/q1/q><Column ColumnId=/q0/q Visible=/q1/q Width=/q210/q SortOrder=/q1/q SortAsc=/q1/q //><Column ColumnId=/q1/q Visible=/q1/q Width=/q1205/q SortOrder=/q-1/q //><Column ColumnId=/q-1/q Visible=/q0/q Width=/q0/q //><//View><//GridCtrl><//State>;";
            }

            LoadState(GetStateString(stateStr), null);
        }

        /// <summary>
        /// The two AddColumn calls are the visible columns; the data columns name the row fields
        /// that CustomViewParameters and RowClass read from rowData by these same names.
        /// </summary>
        public override void DeclareColumns()
        {
            AddColumn(Localization.Date, @"day", SqlDbType.DateTime, "Grid/Cells/DateTimeCell", ColumnDefinition.EGridListHeaderDataFlag.gccfNoFilter | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft, false, false);
            // Bound to the placeholder [string] column that the query fills with an empty string;
            // the cell's real content is the AttendanceIntervalsModel built in
            // CustomViewParameters.
            AddColumn(Localization.Records, @"string", SqlDbType.NVarChar, "~/Views/Shared/Grid/Cells/AttendanceCell.cshtml", ColumnDefinition.EGridListHeaderDataFlag.gccfNoFilter, false, false);
            AddCheckboxColumn();
            AddDataColumn(@"id", false);
            AddDataColumn(@"holiday", false);
            AddDataColumn(@"day", false);
            AddDataColumn(@"string", false);
            AddDataColumn(@"isWeekend", false);
            AddDataColumn(@"workTime", false);
            AddDataColumn(@"doLink", false);
            AddDataColumn(@"lastMidnight", false);
            AddDataColumn(@"nextMidnight", false);
            AddDataColumn(@"coverWithWorkLoad", false);
            AddDataColumn(@"tolerance", false);
        }

        public override Dictionary<string, object> CustomViewParameters(
            string dbColumn,
            IDictionary<string, object> rowData,
            ControllerContext ctx
        ){


            // The date cell gets both the abbreviated weekday format ("ddd") and the short date
            // format ("d").
            if (dbColumn == @"day")
            {
                return new Dictionary<string, object>()
                {
                    { @"formatDay", "ddd" },
                    { @"formatDate", "d" },         
                    { @"value", rowData[@"day"] }
               
                };
            }
            else if (dbColumn == @"string")
            {
               
                // Taken once per call, so all three tests below compare against the same instant.
                // DateTime comparison ignores Kind, so lastMidnight and nextMidnight are compared
                // with this UTC value as they stand.
                var now = DateTime.UtcNow;
                
                // Keeps this person's intervals that belong to the row's day [lastMidnight,
                // nextMidnight). Once the day has begun, any overlap counts, including an open
                // interval (dStop null) that started before nextMidnight. For a future day only
                // intervals lying strictly inside the day count. Example: row for the 10th,
                // interval from the 9th 22:00 to the 10th 06:00, now the 12th: dStop is after the
                // 10th 00:00 and dStart is before the 11th 00:00, so it is kept.
                var intervals = AllIntervals.Where(i =>
                       {
                           if (i.liPersonId != personId)
                           {
                               return false;
                           }
                           
                           // The explicit null test is needed because a lifted comparison such as
                           // dStop > lastMidnight is false when dStop is null.
                           if (now > (DateTime)rowData["lastMidnight"] &&
                               ((i.dStop > (DateTime)rowData["lastMidnight"] || i.dStop == null) && i.dStart < (DateTime)rowData["nextMidnight"]))
                           {
                               return true;
                           }
                       
                           if ((DateTime)rowData["lastMidnight"] < now && now < (DateTime)rowData["nextMidnight"] &&
                               ((i.dStop > (DateTime)rowData["lastMidnight"] || i.dStop == null) && i.dStart < (DateTime)rowData["nextMidnight"]))
                           {
                               return true;
                           }
                       
                           // For a future day an open interval never passes, because dStop <
                           // nextMidnight is false for null.
                           if (now < (DateTime)rowData["lastMidnight"] &&
                               i.dStart > (DateTime)rowData["lastMidnight"] &&
                               i.dStop < (DateTime)rowData["nextMidnight"])
                           {
                               return true;
                           }
                       
                           return false;
                       });


                var timeOffs = AllTimeOffs.Where(i =>
                        {
                                // Compares with the row's day with its time part dropped, so a
                                // dTimeOff that carries a time of day would not match.
                                return i.dTimeOff == ((DateTime)rowData["day"]).Date;
                        });

                // The direct casts unbox, so the query must return workTime as float (double),
                // tolerance as int and doLink and coverWithWorkLoad as bit; any other type throws
                // InvalidCastException. insertWork comes from the grid, not from the row.
                return new Dictionary<string, object>()
                {

                    { "Intervals", new AttendanceIntervalsModel(intervals, 
                                                               timeOffs,
                                                               TimeOffKind,
                                                               (DateTime)rowData["day"], 
                                                               personId, 
                                                               (double)rowData["workTime"], 
                                                               (string)rowData["holiday"],
                                                               (bool)rowData["doLink"],
                                                               (DateTime)rowData["lastMidnight"],
                                                               (DateTime)rowData["nextMidnight"],
                                                               (bool)rowData["coverWithWorkLoad"],
                                                               (int)rowData["tolerance"],
                                                               insertWork
                                                             )}
                };
            }

            return base.CustomViewParameters(dbColumn, rowData, ctx);
        }


        /// <summary>
        /// Weekends and days with a non-empty holiday value get the holiday style; a null holiday
        /// casts to a null string and counts as a normal day.
        /// </summary>
        public override string RowClass(IDictionary<string, object> rowData, ControllerContext ctx)
        {
            if ((bool)rowData["isWeekend"] || !String.IsNullOrEmpty((string)rowData["holiday"]))
            {
                return "attendance-grid-holiday";
            }

            return base.RowClass(rowData, ctx);
        }

        public override string DefaultSortExpression()
        {
            return "day ASC";
        }

        public class AttendanceMonthReportSelectResponse : SelectCallbackResponse
        {
            public AttendanceMonthReportSelectResponse(AttendanceMonthReportGrid grid, ControllerContext ctx) :
                base(grid, ctx)
            {

            }

            public AttendanceMonthReportSelectResponse(CallbackModel model, AttendanceMonthReportGrid grid, ControllerContext ctx) :
                base(model, grid, ctx)
            { }

            protected override void FormatQuery()
            {
                // The empty [string] column gives the records column something to bind to;
                // @curPersonId is the logged-in user, passed separately from the viewed @personId.
                _query = @"select *, '' as [string] from dbo.ftAttendanceMonthReport(@month, @year, @personId, @curPersonId)";
                _whereParameters.Add("month", ((AttendanceMonthReportGrid)_grid).month, DbType.Int32);
                _whereParameters.Add("year", ((AttendanceMonthReportGrid)_grid).year, DbType.Int32);

                _whereParameters.Add("personId", ((AttendanceMonthReportGrid)_grid).personId, DbType.Int32);
                _whereParameters.Add("curPersonId", PersonPrincipal.Current.LocalIdentity.Details.iPersonId, DbType.Int32);
            }
        }

        /// <summary>
        /// Stores the arguments under the keys the dictionary constructor parses, so later
        /// callbacks can recreate the grid with the same person, month, year and flags.
        /// </summary>
        public override SelectCallbackResponse InitialSelect(ControllerContext ctx)
        {
            var sel = new AttendanceMonthReportSelectResponse(this, ctx);

            sel.AdditionalParameters["personId"] = personId.ToString();
            sel.AdditionalParameters["month"] = month.ToString();
            sel.AdditionalParameters["year"] = year.ToString();
            sel.AdditionalParameters["insertWork"] = insertWork.ToString();
            sel.AdditionalParameters["insertTimeOff"] = insertTimeOff.ToString();
            sel.Execute();

            return sel;
        }

        public override SelectCallbackResponse GetSelCallRes(
            CallbackModel model,
            ControllerContext ctx
        ){
            return new AttendanceMonthReportSelectResponse(model, this, ctx);
        }

        /// <summary>
        /// Only the "select" callback is handled; a null model or any other callback name yields
        /// null.
        /// </summary>
        public override async Task<CallbackResponse> HandleCallbackAsync(
            CallbackModel model,
            ControllerContext ctx
        ){

            CallbackResponse resp = null;

            if (model == null)
            {
                return null;
            }

            if (model.callback == "select")
            {
                resp = new AttendanceMonthReportSelectResponse(model, this, ctx);
                await resp.ExecuteAsync();
            }           
         
            return resp;
        }

       
        public override string TooltipText(
            string dbColumn,
            IDictionary<string, object> rowData,
            ControllerContext ctx
        ){

            // The records cell gets an empty tooltip instead of whatever the base would derive
            // from its empty placeholder value.
            if (dbColumn == "string")
            {
                return "";
            }
           
            return base.TooltipText(dbColumn, rowData, ctx);
        }
    }
}
