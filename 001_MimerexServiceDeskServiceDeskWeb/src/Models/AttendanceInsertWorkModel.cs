/*
 * Builds and saves attendance work intervals, which are stored as tWorkTime rows. The
 * parameterised constructor prepares the form. It seeds start and end from a requested day, and
 * when an interval id is given it overwrites them and the notes with that row's values. InsertWork
 * then takes the bound fields and either updates the row named by intervalId or inserts a new one,
 * optionally adding a second interval, all in one transaction. DeleteInterval removes a row by id
 * independently of any instance.
 */
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using Dapper;
using Dapper.Contrib.Extensions;
using System;
using System.Linq;
using System.Web;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models
{
    public class AttendanceInsertWorkModel
    {
        /// <summary>
        /// Start of the main interval; an EndInterval without a value saves the interval as still
        /// open.
        /// </summary>
        public CustomDateTimeModel StartInterval { get; set; }

        /// <summary>
        /// Optional second interval, saved as a new row only when StartInterval2 is non-null and
        /// has a value.
        /// </summary>
        public CustomDateTimeModel StartInterval2 { get; set; }

        public CustomDateTimeModel EndInterval { get; set; }

        public CustomDateTimeModel EndInterval2 { get; set; }

        public int iPersonId { get; set; }
        /// <summary>
        /// Id of the tWorkTime row being edited; 0 makes InsertWork create a new row.
        /// </summary>
        public int intervalId { get; set; }
        public int interval2Id { get; set; }
        public string notes { get; set; }
        public string notes2 { get; set; }

        public AttendanceInsertWorkModel() { }

        public AttendanceInsertWorkModel(int personId, int? day, int? month, int? year, int? intervalId)
        {
            this.iPersonId = personId;

            this.StartInterval = new CustomDateTimeModel();
            this.EndInterval = new CustomDateTimeModel();
            
            DateTime dtNow = DateTime.Now;
            // A day of 0 stands for today's day of the month, while month and year still come from
            // the caller; e.g. day 0 on the 14th with month 3 gives 14 March of that year. The
            // time of day is always the current clock time.
            if (day == 0) { day = dtNow.Day; }
            // Both ends are set only when day, month and year are all given; otherwise they stay
            // as constructed unless a stored row fills them.
            if (day != null && month != null && year != null)
            {
                DateTime dt = new DateTime((int)year, (int)month, (int)day, dtNow.Hour, dtNow.Minute, dtNow.Second);
                this.StartInterval.Value = this.EndInterval.Value = dt.ToUtc();
            }
            if (intervalId != null)
            {
                this.intervalId = (int)intervalId;
                // Loaded values replace the date-based defaults above; if no row has that id, the
                // defaults remain while this.intervalId still holds the id.
                using (ScopeInfo scope = ConnectionScope.Get())
                {
                    dynamic intervalToEdit = scope.Connection.Query("select dStart, dStop, isnull(mNotes,'') mNotes from tWorkTime where iWorkTimeId = @intervalId",
                                new { intervalId = intervalId }, scope.Transaction, true, null, null).FirstOrDefault();
                    if (intervalToEdit != null) //check if record exists actually...
                    {
                        this.StartInterval.Value = intervalToEdit.dStart;
                        this.EndInterval.Value = intervalToEdit.dStop;
                        this.notes = intervalToEdit.mNotes;
                    }
                }
            }
        }

        /// <summary>
        /// Runs in its own transaction; an id with no row deletes nothing.
        /// </summary>
        public static void DeleteInterval(int intervalId)
        {
            using (ScopeInfo scope = ConnectionScope.Get())
            {
                scope.BeginTransaction();
                scope.Connection.Execute("delete tWorkTime where iWorkTimeId = @workTimeId",
                            new { workTimeId = intervalId }, scope.Transaction, default(int?), null);
                scope.CommitTransaction();
            }
        }

        public void InsertWork()
        {
            using (ScopeInfo scope = ConnectionScope.Get())
            {
                tWorkTime interval = new tWorkTime();
                scope.BeginTransaction();
                // Editing starts from the stored row so its creation fields are kept; a new row
                // instead records creation time, the signed-in person as creator, and the person
                // the work belongs to.
                if (this.intervalId != 0)
                {
                    interval = scope.Connection.Get<tWorkTime>(this.intervalId, scope.Transaction);
                }
                else
                {
                    interval.dCreated = DateTime.UtcNow;
                    interval.liCreatedPersonId = PersonPrincipal.Current.LocalIdentity.Details.iPersonId;
                    interval.liPersonId = this.iPersonId;
                }
                interval.dModified = DateTime.UtcNow;
                interval.dStart = (DateTime)this.StartInterval.Value;
                // A set end also stamps when and by whom the interval was stopped; no end clears
                // all three, which reopens an edited interval.
                if (this.EndInterval.HasValue)
                {
                    interval.dStop = (DateTime)this.EndInterval.Value;
                    interval.dStopped = DateTime.UtcNow;
                    interval.liStoppedPersonId = PersonPrincipal.Current.LocalIdentity.Details.iPersonId;
                }
                else
                {
                    interval.dStop = null;
                    interval.dStopped = null;
                    interval.liStoppedPersonId = null;
                }
                interval.mNotes = this.notes;
                interval.liModifiedPersonId = PersonPrincipal.Current.LocalIdentity.Details.iPersonId;

                if (this.intervalId != 0)
                {
                    scope.Connection.Update<tWorkTime>(interval, scope.Transaction);
                }
                else
                {
                    scope.Connection.Insert<tWorkTime>(interval, scope.Transaction);
                }

                // The second interval is always inserted as a new row for the same person, never
                // updated, and shares the transaction, so it is committed together with the first.
                if (this.StartInterval2 != null && this.StartInterval2.HasValue)
                {
                    interval = new tWorkTime();
                    interval.dModified = interval.dCreated = DateTime.UtcNow;
                    interval.dStart = (DateTime)this.StartInterval2.Value;
                    if (this.EndInterval2.HasValue)
                    {
                        interval.dStop = (DateTime)this.EndInterval2.Value;
                        interval.dStopped = DateTime.UtcNow;
                        interval.liStoppedPersonId = PersonPrincipal.Current.LocalIdentity.Details.iPersonId;
                    }
                    else
                    {
                        interval.dStop = null;
                        interval.dStopped = null;
                        interval.liStoppedPersonId = null;
                    }
                    interval.mNotes = this.notes2;
                    interval.liModifiedPersonId = PersonPrincipal.Current.LocalIdentity.Details.iPersonId;
                    interval.liPersonId = this.iPersonId;

                    scope.Connection.Insert<tWorkTime>(interval, scope.Transaction);
                }
                // Commit is reached only after every write succeeded; an exception earlier skips
                // it.
                scope.CommitTransaction();
            }
        }
    }
}
