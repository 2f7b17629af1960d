/*
 * Maps weekly opening-hour rules in tWeekOpeningHours to an edit model whose hours are text such
 * as "08:00", while the table stores them as fractional numbers of hours. Get turns the stored
 * numbers into text and CreateOrUpdate parses the text back. Both treat "24:00" separately,
 * because a TimeSpan of 24 hours formats as "00:00" with hh and TimeSpan.Parse rejects "24:00".
 * Saving and deleting refresh OpeningHoursRepository's cache for the parent opening-hours id
 * afterwards.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Mimerex.API.Utils;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Attributes;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Grid;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Grid.Callbacks;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Repository.SD;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Repository.SD.Implementation;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;
using Dapper;
using Dapper.Contrib.Extensions;
using Microsoft.Ajax.Utilities;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.OpeningHours
{
    public class WeekOpeningHourModel : tWeekOpeningHours
    {
        public string OpenedTo { get; set; }
        public string OpenedFrom { get; set; }
        public CustomDateTimeModel ValidSince { get; set; }
        public CustomDateTimeModel InvalidSince { get; set; }

        /// <summary>
        /// A new rule starts valid from local midnight today converted to UTC, with no end date and
        /// empty hour strings.
        /// </summary>
        public WeekOpeningHourModel()
        {
            this.ValidSince = new CustomDateTimeModel(DateTime.Today.ToUniversalTime(), false);
            this.InvalidSince = new CustomDateTimeModel(null, false);
            this.OpenedFrom = string.Empty;
            this.OpenedTo = string.Empty;
        }

        /// <summary>
        /// An id of 0 builds a new rule for the given parent with only Monday to Friday set. Any
        /// other id loads the stored row and formats its hours, so 8.25 becomes "08:15".
        /// </summary>
        public static WeekOpeningHourModel Get(int weekOpeningHoursId, int openingHoursId)
        {
            using (ScopeInfo scope = ConnectionScope.Get())
            {
                WeekOpeningHourModel model = new WeekOpeningHourModel();
                if (weekOpeningHoursId != 0)
                {
                    model = scope.Connection.Query<WeekOpeningHourModel>("select * from tWeekOpeningHours where iWeekOpeningHoursId  = @weekOpeningHoursId", new { weekOpeningHoursId }, scope.Transaction).SingleOrDefault();
                    // Stored hours are fractional, so 17.5 is shown as "17:30"; a closing hour of
                    // 24 is shown as "24:00".
                    model.OpenedTo = model.nClosingHour == 24 ? "24:00" : TimeSpan.FromHours(model.nClosingHour).ToString(@"hh\:mm");
                    model.OpenedFrom = TimeSpan.FromHours(model.nOpeningHour).ToString(@"hh\:mm");
                }
                else
                {
                    model.liOpeningHoursId = openingHoursId;
                    model.bMonday = model.bTuesday = model.bWednesday = model.bThursday = model.bFriday = true;
                }

                return model;
            }
        }

        public static bool CreateOrUpdate(WeekOpeningHourModel model)
        {
            using (ScopeInfo scope = ConnectionScope.Get())
            {
                // ValidSince must hold a date or .Value throws. InvalidSince may stay empty, which
                // stores a null end date.
                model.dValidSince = model.ValidSince.Value.Value;
                model.dInvalidSince = model.InvalidSince.Value;

                // TotalHours turns "17:30" into 17.5. The "24:00" test must come before parsing,
                // because parsing that string would throw.
                model.nOpeningHour = TimeSpan.Parse(model.OpenedFrom).TotalHours;
                model.nClosingHour = model.OpenedTo == "24:00" ? 24 : TimeSpan.Parse(model.OpenedTo).TotalHours;

                if (model.iWeekOpeningHoursId != 0)
                {
                    scope.Connection.Update(model, scope.Transaction);
                }
                else
                {
                    scope.Connection.Insert(model, scope.Transaction);
                }

                OpeningHoursRepository repo = new OpeningHoursRepository();
                repo.UpdateCache(model.liOpeningHoursId);

                return true;
            }
        }

        /// <summary>
        /// Follows the same pattern as the exception delete: it returns false for an empty id list,
        /// and otherwise runs one in-clause delete and refreshes the cache for the caller's parent
        /// id.
        /// </summary>
        public static bool Delete(string ids, int openingHoursId)
        {
            List<int> openingHoursIds = ids.ToIntList();
            if (openingHoursIds.Count() == 0)
            {
                return false;
            }

            using (ScopeInfo scope = ConnectionScope.Get())
            {
                string query = "delete from tWeekOpeningHours where iWeekOpeningHoursId in @openingHoursIds";

                scope.Connection.Execute(query, new { openingHoursIds }, scope.Transaction);

                OpeningHoursRepository repo = new OpeningHoursRepository();
                repo.UpdateCache(openingHoursId);
            }

            return true;
        }
    }
}
