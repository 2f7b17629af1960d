#define SQL
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using System.Web.Mvc;

using Dapper;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Grid;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Grid.Callbacks;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;
using System.Collections.Generic;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models {
    public class MonthBillModels {
        public MonthBillGrid Grid { get; private set; }
        public MonthBillReportModel TotalMonthReport { get; set; }

        public DateTime monthStartUtc { get; set; }
        public int month { get; set; }
        public int year { get; set; }
        public double sum { get; set; }


        public MonthBillModels() {
            month = DateTime.Now.Month;
            year = DateTime.Now.Year;            
            CalcStartDate(month, year);
            Grid = new MonthBillGrid(monthStartUtc);
            Grid.LoadState();

            TotalMonthReport = new MonthBillReportModel();
            TotalMonthReport.LoadState(monthStartUtc);
        }

        public MonthBillModels(int? month, int? year) {            
            this.month = month.Value;
            this.year = year.Value;
            CalcStartDate(this.month, this.year);
            Grid = new MonthBillGrid(monthStartUtc);
            Grid.LoadState();

            TotalMonthReport = new MonthBillReportModel();          
            TotalMonthReport.LoadState(monthStartUtc);
        }

        public MonthBillModels(MonthBillModels model) {            
            this.month = model.month;
            this.year = model.year;            
            this.monthStartUtc = model.monthStartUtc;
            Grid = new MonthBillGrid(monthStartUtc);
            Grid.LoadState();

            TotalMonthReport = new MonthBillReportModel();
            TotalMonthReport.LoadState(monthStartUtc);
        }

        public void CalcStartDate(int month, int year) {
            DateTime monthStartLocal = new DateTime(year, month, 1);
            monthStartUtc = PersonPrincipal.Current.LocalIdentity.Details.ConvertLocalDateToUtc(monthStartLocal);
        }

        public class MonthBillReportModel {
            public double WorkHours { get; set; }
            public double TravelHours { get; set; }
            public double TravelKms { get; set; }

            public MonthBillReportModel(double WorkHours, double TravelHours, double TravelKms) {
                this.WorkHours = WorkHours;
                this.TravelHours = TravelHours;
                this.TravelKms = TravelKms;
            }

            public MonthBillReportModel() {
                WorkHours = 0;
                TravelHours = 0;
                TravelKms = 0;
            }

            public void LoadState(DateTime fromDate) {
#if SQL
                using (var scope = ConnectionScope.Get())                    
                {
                    var data = scope.Connection.Query(@"SELECT ISNULL(SUM(TotalSum.WorkHoursMonth), 0) WorkHoursMonth, ISNULL(SUM(TotalSum.TravelHoursMonth), 0) TravelHoursMonth, ISNULL(SUM(TotalSum.TravelKmMonth), 0) TravelKmMonth
        FROM
        ( -- Casy za mesic i celkove
            SELECT A.liActHdTicketId,
                SUM(A.nActWorkHours) WorkHoursTotal, SUM(A.nActTravelHours) TravelHoursTotal, SUM(A.nActTravelKm) TravelKmTotal,
                WorkHoursMonth, TravelHoursMonth, TravelKmMonth
            FROM
            ( -- Casy za mesic
                SELECT AM.liActHdTicketId, SUM(AM.nActWorkHours) WorkHoursMonth, SUM(AM.nActTravelHours) TravelHoursMonth, SUM(AM.nActTravelKm) TravelKmMonth
                FROM tHdTicket
					INNER HASH JOIN tAct AM ON AM.liActHdTicketId = tHdTicket.iHdTicketId
                WHERE AM.dActRemoved IS NULL
					AND (tHdTicket.liHdTicketUserPersonId IN (SELECT EmployeePersonId FROM PersonManager WHERE ManagerPersonId = @PersonId) OR tHdTicket.liHdTicketUserPersonId = @PersonId)
                    AND(AM.dAct BETWEEN @FromDate AND DATEADD(month, 1, @FromDate) )
                    AND AM.bNoCharge = 0
                    AND ( AM.nActWorkHours IS NOT NULL OR AM.nActTravelHours IS NOT NULL OR AM.nActTravelKm IS NOT NULL )
                GROUP BY AM.liActHdTicketId
            ) AS MonthSum
            INNER MERGE JOIN tAct A ON A.liActHdTicketId = MonthSum.liActHdTicketId
            WHERE A.dActRemoved IS NULL
                AND A.bNoCharge = 0
                AND ( A.nActWorkHours IS NOT NULL OR A.nActTravelHours IS NOT NULL OR A.nActTravelKm IS NOT NULL )
            GROUP BY A.liActHdTicketId, MonthSum.WorkHoursMonth, MonthSum.TravelHoursMonth, MonthSum.TravelKmMonth
        ) AS TotalSum
        JOIN tHdTicket T ON T.iHdTicketId = TotalSum.liActHdTicketId
        LEFT JOIN tPerson P ON T.liHdTicketUserPersonId = P.iPersonId
        LEFT JOIN tHdSection S ON T.liHdTicketHdSectionId = S.iHdSectionId
        WHERE TotalSum.WorkHoursMonth > 0 OR TotalSum.TravelHoursMonth > 0 OR TotalSum.TravelKmMonth > 0",
                        new { PersonId = PersonPrincipal.Current.LocalIdentity.Details.iPersonId,
                            FromDate = fromDate
                        }).FirstOrDefault();

                    WorkHours = Math.Round((double)data.WorkHoursMonth, 2);
                    TravelHours = Math.Round((double)data.TravelHoursMonth, 2);
                    TravelKms = Math.Round((double)data.TravelKmMonth, 2);
                }
#endif
            }
        }

        public class MonthBillGrid : WebGrid {
            public const string PROFILE_NAME = "console\\HdTicketListCtrl_MonthBill";

            public DateTime monthStart;

            public enum ColumnIds {
                sPerson,
                iHdTicketId,
                sHdTicket,
                TicketState,
                MonthReport,
                TotalReport
            }

            public MonthBillGrid(Dictionary<string, string> additionalData)
                : base(PROFILE_NAME) {
                monthStart = DateTime.Parse(additionalData["monthStart"]);
                ShowViews = false;
                AllowHighlight = true;

                DeclareColumns();
            }

            public MonthBillGrid()
                : base(PROFILE_NAME) {
                ShowViews = false;
                AllowHighlight = true;

                DeclareColumns();
            }

            public MonthBillGrid(DateTime monthStart)
                : base(PROFILE_NAME) {
                this.monthStart = monthStart;
                ShowViews = false;
                AllowHighlight = true;

                DeclareColumns();
            }

            public override void DeclareColumns() {
                AddDataColumn("iHdTicketId", true);
                AddDataColumn("MonthReport");
                AddDataColumn("WorkHoursMonth");
                AddDataColumn("TravelHoursMonth");
                AddDataColumn("TravelKmMonth");
                AddDataColumn("WorkHoursTotal");
                AddDataColumn("TravelHoursTotal");
                AddDataColumn("TravelKmTotal");

                AddDbColumn(Resources.Localization.Requester, ColumnIds.sPerson, SqlDbType.NVarChar, null,
                    ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);
                AddDbColumn(Resources.Localization.RequestNumber, ColumnIds.iHdTicketId, SqlDbType.Int, null,
                    ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);
                AddDbColumn(Resources.Localization.RequestName, ColumnIds.sHdTicket, SqlDbType.NVarChar, null,
                    ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);
                AddDbColumn(Resources.Localization.State, ColumnIds.TicketState, SqlDbType.NVarChar, null,
                    ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);

                var colMonthReport = AddColumn(Resources.Localization.WorkTravelByMonth, "MonthReport", SqlDbType.NVarChar, "~/Views/Shared/Grid/Cells/MonthBillCell.cshtml",
                    ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);
                colMonthReport.Index = 4;
                colMonthReport.OrderBy = "WorkHoursMonth";

                var colTotalReport = AddColumn(Resources.Localization.WorkTravelTotal, "TotalReport", SqlDbType.NVarChar, "~/Views/Shared/Grid/Cells/MonthBillCell.cshtml",
                    ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);
                colTotalReport.Index = 5;
                colTotalReport.OrderBy = "WorkHoursTotal";
            }


            /// <summary>
            /// Load the view list and initial data for this WebGrid.
            /// </summary>
            public override void LoadDefaultState() {
                string state = LoadDefaultStateFromDefaultProfile();
                if (state == null) {
                    state =
                        "#cpp:" +
                        "<State>" +
                        "<GridCtrl TreeVisible=/q0/q TreeWidth=/q0/q AutoRefresh=/q0/q AutoRefreshPeriod=/q0/q FindFlags=/q0/q>" +
                        "<View View=/qMonthBill/q ViewTemplateId=/q-1/q Filter=/q0/q Selected=/q1/q>" +
                        "<Column ColumnId=/q0/q Visible=/q1/q Width=/q120/q SortOrder=/q-1/q SortAsc=/q1/q //>" +
                        "<Column ColumnId=/q1/q Visible=/q1/q Width=/q93/q SortOrder=/q-1/q //>" +
                        "<Column ColumnId=/q2/q Visible=/q1/q Width=/q336/q SortOrder=/q-1/q //>" +
                        "<Column ColumnId=/q3/q Visible=/q1/q Width=/q86/q SortOrder=/q-1/q //>" +
                        "<Column ColumnId=/q4/q Visible=/q1/q Width=/q220/q SortOrder=/q1/q //>" +
                        "<Column ColumnId=/q5/q Visible=/q1/q Width=/q220/q SortOrder=/q-1/q //>" +
                        "<//View>" +
                        "<//GridCtrl>" +
                        "<//State>" +
                        ";";
                }
                LoadState(GetStateString(state));
            }

            public override string DefaultSortExpression() {
                return "MonthReport DESC";
            }

            public override Dictionary<string, object> CustomViewParameters(string dbColumn, IDictionary<string, object> rowData, ControllerContext ctx) {
                if (dbColumn == "MonthReport") {
                    return new Dictionary<string, object>
                    {
                        {"Months", new MonthBillReportModel(Math.Round((double)rowData["WorkHoursMonth"], 2), Math.Round((double)rowData["TravelHoursMonth"], 2), Math.Round((double)rowData["TravelKmMonth"], 2))}
                    };
                }
                else if (dbColumn == "TotalReport") {
                    return new Dictionary<string, object>
                    {
                        {"Months", new MonthBillReportModel(Math.Round((double)rowData["WorkHoursTotal"], 2), Math.Round((double)rowData["TravelHoursTotal"], 2), Math.Round((double)rowData["TravelKmTotal"], 2))}
                    };
                }
                return base.CustomViewParameters(dbColumn, rowData, ctx);
            }

            public override SelectCallbackResponse InitialSelect(ControllerContext ctx) {
                MonthBillSelectResponse response = new MonthBillSelectResponse(this, ctx);
                response.AdditionalParameters["monthStart"] = monthStart.ToString();
                response.Execute();
                return response;
            }

            public override SelectCallbackResponse GetSelCallRes(CallbackModel model, ControllerContext ctx) {
                return new MonthBillSelectResponse(model, this, ctx);
            }

            public override async Task<CallbackResponse> HandleCallbackAsync(CallbackModel model, ControllerContext ctx) {

                CallbackResponse resp = null;
                if (model == null) return null;
                if (model.callback == "select") {
                    resp = new MonthBillSelectResponse(model, this, ctx);
                    await resp.ExecuteAsync();
                }

                return resp;
            }

            public class MonthBillSelectResponse : SelectCallbackResponse {
                public MonthBillSelectResponse(MonthBillGrid grid, ControllerContext ctx)
                    : base(grid, ctx) {
                }

                public MonthBillSelectResponse(CallbackModel model, MonthBillGrid grid, ControllerContext ctx)
                    : base(model, grid, ctx) {
                }

                override protected void FormatQuery() {
                    _query = @"SELECT '' as [MonthReport], '' as [TotalReport], T.iHdTicketId, T.sHdTicket
            , TS.LocalizedState AS TicketState, ISNULL(P.sPerson, sHdTicketUser) sPerson, S.sHdSectionHdTicketCustomWorkflowUrl sHdTicketCustomWorkflowUrl,
            ISNULL(TotalSum.WorkHoursMonth, 0) WorkHoursMonth, ISNULL(TotalSum.TravelHoursMonth, 0) TravelHoursMonth, ISNULL(TotalSum.TravelKmMonth, 0) TravelKmMonth,
            ISNULL(TotalSum.WorkHoursTotal, 0) WorkHoursTotal, ISNULL(TotalSum.TravelHoursTotal, 0) TravelHoursTotal, ISNULL(TotalSum.TravelKmTotal, 0) TravelKmTotal
        FROM
        ( -- Casy za mesic i celkove
            SELECT A.liActHdTicketId,
                SUM(A.nActWorkHours) WorkHoursTotal, SUM(A.nActTravelHours) TravelHoursTotal, SUM(A.nActTravelKm) TravelKmTotal,
                WorkHoursMonth, TravelHoursMonth, TravelKmMonth
            FROM
            ( -- Casy za mesic
                SELECT AM.liActHdTicketId, SUM(AM.nActWorkHours) WorkHoursMonth, SUM(AM.nActTravelHours) TravelHoursMonth, SUM(AM.nActTravelKm) TravelKmMonth
                FROM tHdTicket
					INNER JOIN tAct AM ON AM.liActHdTicketId = tHdTicket.iHdTicketId
                WHERE AM.dActRemoved IS NULL
                    AND (tHdTicket.liHdTicketUserPersonId IN (SELECT EmployeePersonId FROM PersonManager WHERE ManagerPersonId = @PersonId) OR tHdTicket.liHdTicketUserPersonId = @PersonId)
                    AND(AM.dAct BETWEEN @FromDate AND DATEADD(month, 1, @FromDate) )
                    AND AM.bNoCharge = 0
                    AND ( AM.nActWorkHours IS NOT NULL OR AM.nActTravelHours IS NOT NULL OR AM.nActTravelKm IS NOT NULL )
                GROUP BY AM.liActHdTicketId
            ) AS MonthSum
            INNER JOIN tAct A ON A.liActHdTicketId = MonthSum.liActHdTicketId
            WHERE A.dActRemoved IS NULL
                AND A.bNoCharge = 0
                AND ( A.nActWorkHours IS NOT NULL OR A.nActTravelHours IS NOT NULL OR A.nActTravelKm IS NOT NULL )
            GROUP BY A.liActHdTicketId, MonthSum.WorkHoursMonth, MonthSum.TravelHoursMonth, MonthSum.TravelKmMonth
        ) AS TotalSum
        JOIN tHdTicket T ON T.iHdTicketId = TotalSum.liActHdTicketId
        LEFT JOIN tPerson P ON T.liHdTicketUserPersonId = P.iPersonId
        LEFT JOIN tHdSection S ON T.liHdTicketHdSectionId = S.iHdSectionId
        LEFT JOIN vTicketStateLoc TS ON TS.id = T.TicketStateId AND TS.TicketStateLocaleId = @iLocaleId
        WHERE TotalSum.WorkHoursMonth > 0 OR TotalSum.TravelHoursMonth > 0 OR TotalSum.TravelKmMonth > 0";

                    _whereParameters.Add("PersonId", PersonPrincipal.Current.LocalIdentity.Details.iPersonId, DbType.Int32);
                    _whereParameters.Add("FromDate", (_grid as MonthBillGrid).monthStart, DbType.DateTime);
                    _whereParameters.Add("iLocaleId", PersonPrincipal.CurrentPerson.LocaleId(), DbType.Int32);
                }
            }
        }
    }
}
