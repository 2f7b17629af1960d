/*
 * Lists the weekly opening-hour rules of one opening-hours record in a WebGrid, with a checkbox
 * column, one column per weekday, the validity dates, the hours and a computed Active flag. The
 * grid holds OpeningHourId. InitialSelect puts it into the response's additional parameters under
 * "openingHourId", the key the dictionary constructor reads back when a later callback rebuilds
 * the grid. WeekOpeningHoursSelectResponse binds it as the query's only filter.
 * CustomViewParameters shapes each cell: ticked weekdays become an icon, while hours and dates
 * pass their raw values to their cell views.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using System.Web.Mvc;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Attributes;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Grid;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Grid.Callbacks;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.OpeningHours
{
    [AccessAuthorize(Roles = "Administrator,SectionAdmin,SettingsManager")]
    public class WeekOpeningHoursGrid : WebGrid
    {
        public const string PROFILE_NAME = "Hd\\WeekOpeningHoursListCtrl";

        /// <summary>
        /// Every member except cCheckBoxSelect has the same name as a column alias in FormatQuery.
        /// The weekday, hour and date names are also the strings CustomViewParameters compares
        /// against.
        /// </summary>
        public enum ColumnIds
        {
            Active,
            Monday,
            Tuesday,
            Wednesday,
            Thursday,
            Friday,
            Saturday,
            Sunday,
            ValidSince,
            InvalidSince,
            ClosingHour,
            OpeningHour,
            cCheckBoxSelect
        };

        public int OpeningHourId { get; private set; }

        /// <summary>
        /// Used when the grid is first built for one opening-hours record. Unlike the callback
        /// constructor, it turns on highlighting and click-through and loads the saved state.
        /// </summary>
        public WeekOpeningHoursGrid(int openingHourId) : base(PROFILE_NAME)
        {
            OpeningHourId = openingHourId;
            AllowHighlight = true;
            AllowClickToUrl = true;
            DeclareColumns();
            LoadState();
        }

        /// <summary>
        /// Rebuilds the grid from callback data. A missing or non-numeric "openingHourId" gives 0,
        /// and the query then filters on liOpeningHoursId = 0. No saved state is loaded here.
        /// </summary>
        public WeekOpeningHoursGrid(Dictionary<string, string> additionalData) : base(PROFILE_NAME)
        {
            OpeningHourId = additionalData.ContainsKey("openingHourId") && int.TryParse(additionalData["openingHourId"], out var value) ? value : 0;
            DeclareColumns();
        }

        public override bool EmptyInitialSelect()
        {
            return true;
        }

        /// <summary>
        /// The default layout comes from a state string kept in the localized resource
        /// Admin_WeekOpeningHours_StateString.
        /// </summary>
        public override void LoadDefaultState()
        {
            LoadState(GetStateString(Localization.Admin_WeekOpeningHours_StateString));
        }

        public override SelectCallbackResponse InitialSelect(ControllerContext ctx)
        {
            WeekOpeningHoursSelectResponse initRes = new WeekOpeningHoursSelectResponse(this, ctx);

            initRes.AdditionalParameters["openingHourId"] = OpeningHourId.ToString();

            initRes.Execute();
            return initRes;
        }

        public override SelectCallbackResponse GetSelCallRes(CallbackModel model, ControllerContext ctx)
        {
            return new WeekOpeningHoursSelectResponse(model, this, ctx);
        }

        /// <summary>
        /// Only the "select" callback is served; a null model or any other callback name returns
        /// null.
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
                resp = new WeekOpeningHoursSelectResponse(model, this, ctx);
                await resp.ExecuteAsync();
            }

            return resp;
        }

        /// <summary>
        /// The weekday test uses Contains, so any column whose name includes a day name qualifies.
        /// A true value returns an Accept icon with showText set to false. A false or null value
        /// falls through to the checks below and finally to the base class.
        /// </summary>
        public override Dictionary<string, object> CustomViewParameters(string dbColumn, IDictionary<string, object> rowData, ControllerContext ctx)
        {
            UrlHelper url = new UrlHelper(ctx.RequestContext);
            if (new List<string>() { "Monday", "Tuesday", "Wednesday", "Thursday", "Friday", "Saturday", "Sunday" }.Any(dbColumn.Contains))
            {
                if ((bool?)rowData[dbColumn] == true)
                {
                    var retVal = new Dictionary<string, object>();
                    var icons = new List<Tuple<string, string, string>>();
                    icons.Add(new Tuple<string, string, string>("Accept", "fabric-icon__secondary", null));
                    retVal.Add("showText", false);
                    retVal.Add("icons", icons);
                    return retVal;
                }
            }
            // The hour goes through as the stored fractional number, for example 17.5, to the
            // TimeCell view declared for this column.
            if (dbColumn == "ClosingHour")
            {
                return new Dictionary<string, object>()
                {
                    { "value", rowData["ClosingHour"] }
                };
            }
            if (dbColumn == "OpeningHour")
            {
                return new Dictionary<string, object>()
                {
                    { "value", rowData["OpeningHour"] }
                };
            }
            // Dates pass the key formatWithoutTime with a null value next to the date.
            // InvalidSince may be null for a rule with no end.
            if (dbColumn == "ValidSince")
            {
                return new Dictionary<string, object>()
                {
                    { "value", rowData["ValidSince"] },
                    { "formatWithoutTime", null }
                };
            }
            if (dbColumn == "InvalidSince")
            {
                return new Dictionary<string, object>()
                {
                    { "value", rowData["InvalidSince"] },
                    { "formatWithoutTime", null }
                };
            }
            return base.CustomViewParameters(dbColumn, rowData, ctx);
        }

        public override void DeclareColumns()
        {
            AddCheckboxColumn<ColumnIds>(ColumnIds.cCheckBoxSelect, ColumnDefinition.EGridListHeaderDataFlag.gccfNoFilter | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignCenter | ColumnDefinition.EGridListHeaderDataFlag.gccfPermanentCheckbox);
            this.AddDbColumn(Localization.Active, ColumnIds.Active, SqlDbType.Bit, null, ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);
            // Weekday columns use FabricIconStringCell, which receives the icon list built in
            // CustomViewParameters.
            this.AddDbColumn(Localization.MondayShort, ColumnIds.Monday, SqlDbType.NVarChar, "~/Views/Shared/Grid/Cells/FabricIconStringCell.cshtml", ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);
            this.AddDbColumn(Localization.TuesdayShort, ColumnIds.Tuesday, SqlDbType.NVarChar, "~/Views/Shared/Grid/Cells/FabricIconStringCell.cshtml", ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);
            this.AddDbColumn(Localization.WednesdayShort, ColumnIds.Wednesday, SqlDbType.NVarChar, "~/Views/Shared/Grid/Cells/FabricIconStringCell.cshtml", ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);
            this.AddDbColumn(Localization.ThursdayShort, ColumnIds.Thursday, SqlDbType.NVarChar, "~/Views/Shared/Grid/Cells/FabricIconStringCell.cshtml", ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);
            this.AddDbColumn(Localization.FridayShort, ColumnIds.Friday, SqlDbType.NVarChar, "~/Views/Shared/Grid/Cells/FabricIconStringCell.cshtml", ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);
            this.AddDbColumn(Localization.SaturdayShort, ColumnIds.Saturday, SqlDbType.NVarChar, "~/Views/Shared/Grid/Cells/FabricIconStringCell.cshtml", ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);
            this.AddDbColumn(Localization.SundayShort, ColumnIds.Sunday, SqlDbType.NVarChar, "~/Views/Shared/Grid/Cells/FabricIconStringCell.cshtml", ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);
            this.AddDbColumn(Localization.ValidFrom, ColumnIds.ValidSince, SqlDbType.DateTime, "Grid/Cells/DateTimeCell", ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignRight);
            this.AddDbColumn(Localization.ValidTo, ColumnIds.InvalidSince, SqlDbType.DateTime, "Grid/Cells/DateTimeCell", ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignRight);
            // The OpenedTo header labels ClosingHour and OpenedFrom labels OpeningHour, so the
            // closing hour is listed before the opening hour.
            this.AddDbColumn(Localization.OpenedTo, ColumnIds.ClosingHour, SqlDbType.NVarChar, "Grid/Cells/TimeCell", ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);
            this.AddDbColumn(Localization.OpenedFrom, ColumnIds.OpeningHour, SqlDbType.NVarChar, "Grid/Cells/TimeCell", ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);
            // Carries the row id that the query aliases as WeekOpeningHoursId, the only per-row
            // key the query returns.
            AddDataColumn("WeekOpeningHoursId", true);
        }

        public override string DefaultSortExpression()
        {
            // Rules are listed with the earliest validity start first.
            return "ValidSince ASC";
        }



        public class WeekOpeningHoursSelectResponse : SelectCallbackResponse
        {
            public WeekOpeningHoursSelectResponse(WeekOpeningHoursGrid grid, ControllerContext ctx) : base(grid, ctx) { }
            public WeekOpeningHoursSelectResponse(CallbackModel model, WeekOpeningHoursGrid grid, ControllerContext ctx) : base(model, grid, ctx) { }

            protected override void FormatQuery()
            {
                // Active is 1 only when dValidSince is before now and the end is after now. A null
                // dInvalidSince is replaced by now plus one day, so a rule with no end counts as
                // active once it starts. For example, valid since yesterday with no end gives 1,
                // and valid from tomorrow gives 0.
                _query =
                    @"
select 
    iWeekOpeningHoursId WeekOpeningHoursId,
    nOpeningHour OpeningHour, 
    nClosingHour ClosingHour, 
    bSunday Sunday, 
    bMonday Monday, 
    bTuesday Tuesday, 
    bWednesday Wednesday, 
    bThursday Thursday, 
    bFriday Friday, 
    bSaturday Saturday, 
    dValidSince ValidSince, 
    dInvalidSince InvalidSince, 
    CAST(CASE WHEN dValidSince < getdate() and ISNULL(dInvalidSince,getdate()+1) > getdate() THEN 1 ELSE 0 END AS bit) Active 
from tWeekOpeningHours 
where liOpeningHoursId = @OpeningHourId";

                // Binds @OpeningHourId from the grid. The cast relies on _grid being a
                // WeekOpeningHoursGrid, which both constructors require through their parameter
                // type.
                _whereParameters.Add("OpeningHourId", ((WeekOpeningHoursGrid)_grid).OpeningHourId);
            }
        }
    }
}
