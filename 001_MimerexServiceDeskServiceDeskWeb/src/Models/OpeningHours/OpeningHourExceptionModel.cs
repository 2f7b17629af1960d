/*
 * Loads, saves and deletes rows of tOpeningHoursException that belong to one opening-hours record,
 * using Dapper over the connection and transaction that ConnectionScope supplies. The From and To
 * wrappers are what a form edits, while dFrom and dTo are the mapped columns. Get copies the
 * columns into the wrappers, and CreateOrUpdate copies them back before writing. Every save or
 * delete ends by calling OpeningHoursRepository.UpdateCache for the parent opening-hours id, so
 * cached opening hours follow the table.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Mimerex.API.Utils;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Repository.SD.Implementation;
using Dapper;
using Dapper.Contrib.Extensions;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.OpeningHours
{
    public class OpeningHourExceptionModel : tOpeningHoursException
    {
        public CustomDateTimeModel From { get; set; }
        public CustomDateTimeModel To { get; set; }

        public OpeningHourExceptionModel()
        {
            this.From = new CustomDateTimeModel(null, false);
            this.To = new CustomDateTimeModel(null, false);
        }

        /// <summary>
        /// An exception id of 0 means a new exception: no query runs, and the empty model only gets
        /// its parent id, so the form starts with blank dates.
        /// </summary>
        public static OpeningHourExceptionModel Get(int openingHourExceptionId, int openingHoursId)
        {
            using (ScopeInfo scope = ConnectionScope.Get())
            {
                OpeningHourExceptionModel model = new OpeningHourExceptionModel();
                if (openingHourExceptionId != 0)
                {
                    model = scope.Connection.Query<OpeningHourExceptionModel>("select * from tOpeningHoursException where iOpeningHoursExceptionId  = @openingHourExceptionId", new { openingHourExceptionId }, scope.Transaction).SingleOrDefault();
                    model.From = new CustomDateTimeModel(model.dFrom, true);
                    model.To = new CustomDateTimeModel(model.dTo, true);
                }
                else
                {
                    model.liOpeningHoursId = openingHoursId;
                }
                return model;
            }
        }

        /// <summary>
        /// From and To must both hold a date, since .Value on an empty nullable throws
        /// InvalidOperationException before anything is written. A nonzero exception id updates the
        /// existing row and 0 inserts a new one. When the method finishes it returns true.
        /// </summary>
        public static bool CreateOrUpdate(OpeningHourExceptionModel model)
        {
            using (ScopeInfo scope = ConnectionScope.Get())
            {
                model.dFrom = model.From.Value.Value;
                model.dTo = model.To.Value.Value;

                if (model.iOpeningHoursExceptionId != 0)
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
        /// Returns false without opening a connection when the parsed id list is empty. Otherwise
        /// Dapper expands the list into the in clause, so two ids become two parameters. The cache
        /// is refreshed for the openingHoursId the caller passes, not one read from the deleted
        /// rows.
        /// </summary>
        public static bool Delete(string ids, int openingHoursId)
        {
            List<int> exceptionsIds = ids.ToIntList();
            if (exceptionsIds.Count() == 0)
            {
                return false;
            }

            using (ScopeInfo scope = ConnectionScope.Get())
            {
                string query = "delete from tOpeningHoursException where iOpeningHoursExceptionId in @exceptionIds";

                scope.Connection.Execute(query, new { exceptionIds = exceptionsIds }, scope.Transaction);

                OpeningHoursRepository repo = new OpeningHoursRepository();
                repo.UpdateCache(openingHoursId);
            }

            return true;
        }
    }
}
