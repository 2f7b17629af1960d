/*
 * View models for editing opening hours and listing their exceptions and weekly hours.
 * OpeningHourEditModel loads one tOpeningHours row with Dapper inside a connection scope, and
 * builds dropdown lists of bank-holiday regions and time zones, marking the entry that matches its
 * own id as selected. The two grid models either build a grid from an opening-hours id or rebuild
 * it from a dictionary of additional data and reload its saved state.
 */
namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.OpeningHours
{
    using Mimerex.API.Common;
    using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Web.Mvc;
    using global::Dapper;
    using Resources;

    public class OpeningHourEditModel : Models.Database.tOpeningHours
    {
        public static OpeningHourEditModel GetOpeningHour(int id)
        {
            OpeningHourEditModel retVal = new OpeningHourEditModel();

            using (ScopeInfo connectionScopeInfo = ConnectionScope.Get())
            {
                // An id of 0 skips the query and returns an empty model, as used for a new record.
                if (id != 0)
                {
                    // SingleOrDefault returns null when no row matches, so callers can get null
                    // instead of a model.
                    retVal = connectionScopeInfo.Connection
                        .Query<OpeningHourEditModel>(" select * from tOpeningHours where iOpeningHoursId = @OpeningHourId",
                                                    new { OpeningHourId = id }, connectionScopeInfo.Transaction)
                        .SingleOrDefault();
                }
            }

            return retVal;
        }

        public IEnumerable<SelectListItem> BankHolidaysRegions
        {
            get
            {
                using (ScopeInfo connectionScopeInfo = ConnectionScope.Get())
                {
                    List<SelectListItem> items = new List<SelectListItem>();
                   // Each read of this property runs a new query, because the list is not cached.
                   var bankHolidaysRegions = connectionScopeInfo.Connection.Query("select iBankHolidayRegionId id, sBankHolidayRegion value from tBankHolidayRegion", new { }, connectionScopeInfo.Transaction);
                    // This placeholder goes first with value " " to stand for no region; it is
                    // never marked selected.
                    items.Add(new SelectListItem { Value = " ", Text = "-" });
                    items.AddRange(bankHolidaysRegions.Select(bankHolidaysRegion => new SelectListItem
                        {
                            Selected = this.BankHolidayRegionId.HasValue ? this.BankHolidayRegionId == bankHolidaysRegion.id : false,
                            Value = bankHolidaysRegion.id.ToString(),
                            Text = bankHolidaysRegion.value
                        }));

                    return items;
                }
            }
        }

        public IEnumerable<SelectListItem> TimeZones
        {
            get
            {
                using (ScopeInfo connectionScopeInfo = ConnectionScope.Get())
                {
                    // FindSystemTimeZoneById throws if DbProperty.DefaultTimeZone is not a time
                    // zone id known to the system, so the whole list then fails.
                    string defaultTimeZone = TimeZoneInfo.FindSystemTimeZoneById(DbProperty.DefaultTimeZone).DisplayName;
                    List<SelectListItem> items = new List<SelectListItem>();
                    var timeZones = connectionScopeInfo.Connection.Query("select id,uid,DisplayName from TimeZone order by DisplayName", new { }, connectionScopeInfo.Transaction);
                    // The value " " stands for the default zone, whose display name is put into
                    // the localized label.
                    items.Add(new SelectListItem { Value = " ", Selected = false, Text = string.Format(Localization.DefaultTimeZone, defaultTimeZone) });
                    items.AddRange(timeZones.Select(timeZone => new SelectListItem
                    {
                        Selected = this.TimeZoneId.HasValue ? this.TimeZoneId == timeZone.id : false,
                        Value = timeZone.id.ToString(),
                        Text = timeZone.DisplayName
                    }));

                    return items;
                }
            }
        }
    }

    public class OpeningHoursExceptionsModel
    {
        public OpeningHoursExceptionsGrid Grid { get; set; }
        public int OpeningHoursId { get; set; }
        public string Name { get; set; }

        public OpeningHoursExceptionsModel(int id, string name)
        {
            this.Grid = new OpeningHoursExceptionsGrid(id);
            this.OpeningHoursId = id;
            this.Name = name;
        }

        /// <summary>
        /// This constructor leaves OpeningHoursId at 0 and Name at null; the grid carries the state
        /// instead, restored by LoadState.
        /// </summary>
        public OpeningHoursExceptionsModel(Dictionary<string, string> additionalData)
        {
            this.Grid = new OpeningHoursExceptionsGrid(additionalData);
            this.Grid.LoadState();
        }
    }

    public class WeekOpeningHoursModel
    {
        public WeekOpeningHoursGrid Grid { get; set; }
        public int OpeningHoursId { get; set; }
        public string Name { get; set; }

        public WeekOpeningHoursModel(int id, string name)
        {
            this.Grid = new WeekOpeningHoursGrid(id);
            this.OpeningHoursId = id;
            this.Name = name;
        }

        public WeekOpeningHoursModel(Dictionary<string, string> additionalData)
        {
            // LoadState runs right after construction so the rebuilt grid has its saved state
            // before use.
            this.Grid = new WeekOpeningHoursGrid(additionalData);
            this.Grid.LoadState();
        }
    }
}
