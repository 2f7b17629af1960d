/*
 * Form model for recording, editing and removing one overtime disposal. The parameterless
 * constructor prepares a new entry dated now, and the id constructor copies an existing
 * WorkOvertimeDisposal into the form fields. Create inserts a row. Update and Remove re-read the
 * row by OvertimeDisposalId and write it back. Remove only stamps the removal fields, so the entry
 * stays in the table but drops out of the disposal grid's query.
 */
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Dapper.Contrib.Extensions;
using System;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models
{
    public class AttendanceOvertimeDispose
    {
        public int PersonId { get; set; }

        public double Hours { get; set; }

        public CustomDateTimeModel OvertimeDate { get; set; }

        public string Notes { get; set; }

        public bool isEdit { get; set; }

        /// <summary>
        /// Set by the id constructor; Update and Remove read it through .Value, which throws
        /// InvalidOperationException when it is null.
        /// </summary>
        public int? OvertimeDisposalId { get; set; }
        public AttendanceOvertimeDispose()
        {
            // The local current time is converted to UTC by the user's own conversion before it
            // becomes the default date.
            this.OvertimeDate = new CustomDateTimeModel(PersonPrincipal.Current.LocalIdentity.Details.ConvertLocalDateToUtc(System.DateTime.Now), true, false);
        }

        public AttendanceOvertimeDispose(int overtimeDisposalId)
        {
            // Dapper.Contrib's Get returns null when no row has this id, which makes the next line
            // throw NullReferenceException.
            var overtime = GetOvertimeDisposal(overtimeDisposalId);

            this.PersonId = overtime.PersonId;
            this.Hours = overtime.Hours;
            this.Notes = overtime.Notes;
            this.OvertimeDate = new CustomDateTimeModel(overtime.Date, true, false);
            this.OvertimeDisposalId = overtimeDisposalId;
        }

        public WorkOvertimeDisposal GetOvertimeDisposal(int overtimeDisposalId)
        {
            using (ScopeInfo cs = ConnectionScope.Get())
            {
                return cs.Connection.Get<WorkOvertimeDisposal>(overtimeDisposalId);
            }
        }

        public void Create()
        {
            using (ScopeInfo cs = ConnectionScope.Get())
            {
                var overtimeDisposal = new WorkOvertimeDisposal();

                overtimeDisposal.PersonId = this.PersonId;                
                overtimeDisposal.Hours = this.Hours;
                // OvertimeDate must hold a date here, so the form has to supply one before Create
                // or Update.
                overtimeDisposal.Date = OvertimeDate.Value.Value;
                overtimeDisposal.Notes = this.Notes;
                // The recorder is the logged-in user; the disposal grid shows this person's name
                // through the join on CreatedByPersonId.
                overtimeDisposal.CreatedByPersonId = PersonPrincipal.Current.LocalIdentity.Details.iPersonId;

                cs.Connection.Insert(overtimeDisposal, cs.Transaction);
            }
        }

        public void Update()
        {
            using (ScopeInfo cs = ConnectionScope.Get())
            {
                var overtimeDisposal = GetOvertimeDisposal(this.OvertimeDisposalId.Value);

                overtimeDisposal.Hours = this.Hours;
                overtimeDisposal.Date = OvertimeDate.Value.Value;
                overtimeDisposal.Notes = this.Notes;
                // Update also replaces the recorder with the current user, so the grid then shows
                // whoever edited the entry last.
                overtimeDisposal.CreatedByPersonId = PersonPrincipal.Current.LocalIdentity.Details.iPersonId;

                cs.Connection.Update(overtimeDisposal, cs.Transaction);
            }
        }

        public void Remove()
        {
            using (ScopeInfo cs = ConnectionScope.Get())
            {
                var overtimeDisposal = GetOvertimeDisposal(this.OvertimeDisposalId.Value);

                // RemovedDate uses the same local-to-UTC conversion as the default date; once it
                // is set, the grid's RemovedDate IS NULL filter hides the entry.
                overtimeDisposal.RemovedDate = PersonPrincipal.Current.LocalIdentity.Details.ConvertLocalDateToUtc(System.DateTime.Now);
                overtimeDisposal.RemovedByPersonId = PersonPrincipal.Current.LocalIdentity.Details.iPersonId;

                cs.Connection.Update(overtimeDisposal, cs.Transaction);
            }
        }
    }
}
