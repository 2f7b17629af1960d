using Mimerex.API.Utils;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Repository.SD.Implementation;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;
using Dapper;
using Dapper.Contrib.Extensions;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.OpeningHours
{
    /// <summary>
    /// Holds the opening hour and its week definitions
    /// </summary>
    public class OpeningHourModel : tOpeningHours
    {
        /// <summary>
        /// Contains three elements for each day in the week (negative day is for exceptions)
        /// </summary>
        public IEnumerable<tWeekOpeningHours> WeekOpeningHours { get; set; }

        public IEnumerable<tOpeningHoursException> OpeningHoursExceptions { get; set; }

        public bool IsUsed { get; set; }

        /// <summary>
        /// Loads the opening hour and its week definitions
        /// </summary>
        /// <param name="id">ID of the opening hour</param>
        /// <returns>New object with day and its definitions per day</returns>
        public static OpeningHourModel GetOpeningHour(int id)
        {
            OpeningHourModel openingHour = new OpeningHourModel();
            using (ScopeInfo scope = ConnectionScope.Get())
            {
                // Id 0 means a new schedule: the empty model is returned with WeekOpeningHours and
                // OpeningHoursExceptions left unset.
                if (id != 0)
                {
                    // IsUsed comes from a subquery that yields 1 when any tSla row references this
                    // schedule and NULL otherwise, so it maps to false when no agreement uses it;
                    // "top 1" stops the scan at the first match.
                    openingHour = scope.Connection.Query<OpeningHourModel>("select *, (select top 1 1 from tSla where liOpeningHoursId = @OpeningHourId) as IsUsed from tOpeningHours where iOpeningHoursId = @OpeningHourId", new { OpeningHourId = id }, scope.Transaction).SingleOrDefault();
                    if (openingHour == null)
                    {
                        // A missing record returns a placeholder whose name carries the localized
                        // "does not exist" text and whose collections are empty, so callers can
                        // render it without null checks.
                        return new OpeningHourModel()
                        {
                            sOpeningHours = Localization.RecordDoesNotExist
                                , WeekOpeningHours = new List<tWeekOpeningHours>()
                                , OpeningHoursExceptions = new List<tOpeningHoursException>()
                        };
                    } 
                    // Week times and exceptions are loaded only after the parent row is confirmed
                    // to exist.
                    openingHour.WeekOpeningHours = tWeekOpeningHours.GetWeekOpeningHoursForOpeningHours(id);
                    openingHour.OpeningHoursExceptions = tOpeningHoursException.GetOpeningHoursExceptionsForOpeningHours(id);
                }
            }
            return openingHour;
        }

        /// <summary>
        /// Deletes opening hours and its week definitions from DB
        /// </summary>
        /// <param name="ids">list of ids separated by ','</param>
        /// <returns>True when any opening hour was deleted, false if no opening hour was deleted</returns>
        public static bool Delete(string ids)
        {
            List<int> idsList = ids.ToIntList(',');
            // An empty or unparsable id list deletes nothing and reports false; any non-empty list
            // reports true even if no rows matched.
            if (idsList.Count() == 0)
            {
                return false;
            }
            using (ScopeInfo scope = ConnectionScope.Get())
            {
                // All three deletes share the scope's transaction, so the schedule, its exceptions
                // and its week times are removed together.
                scope.Connection.Execute("delete from tOpeningHours where iOpeningHoursId in @openingHoursIds", new { openingHoursIds = idsList }, scope.Transaction);
                scope.Connection.Execute("delete from tOpeningHoursException where liOpeningHoursId in @openingHoursIds", new { openingHoursIds = idsList }, scope.Transaction);
                scope.Connection.Execute("delete from tWeekOpeningHours where liOpeningHoursId in @openingHoursIds", new { openingHoursIds = idsList }, scope.Transaction);

                OpeningHoursRepository ohRepository = new OpeningHoursRepository();
                // The cache is refreshed per id after the deletes so it drops the removed
                // schedules.
                foreach (int id in idsList)
                {
                    ohRepository.UpdateCache(id);
                }
            }
            return true;
        }

        /// <summary>
        /// Creates or updates opening hours and its week definitions
        /// </summary>
        /// <param name="model">wrapper for opening hours model</param>
        /// <returns>True when the operation was successfully done</returns>
        public static bool CreateOrUpdate(OpeningHourEditModel model)
        {
            using (ScopeInfo scope = ConnectionScope.Get())
            {
                // A non-zero id updates the existing row; zero inserts one and stores the
                // generated key back on the model before the cache refresh uses it.
                if (model.iOpeningHoursId != 0)
                {
                    scope.Connection.Update((tOpeningHours)model, scope.Transaction);
                }
                else
                {
                    model.iOpeningHoursId = (int)scope.Connection.Insert((tOpeningHours)model, scope.Transaction);
                }
                OpeningHoursRepository ohRepository = new OpeningHoursRepository();
                ohRepository.UpdateCache(model.iOpeningHoursId);
                return true;
            }
        }
    }
}
