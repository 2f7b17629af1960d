/*
 * Loads the signed-in person's delegate and out-of-office settings into bindable properties and
 * writes edited values back. The constructor reads the person row once into `_person`.
 * `UpdatePersonOutOfOffice` later compares the edited flag with that snapshot, so the snapshot is
 * the stored state as it was when the model was built. `Execute` saves the delegate first and the
 * out-of-office period second. `DelegateGrid` lists the people whose delegate is the current user.
 */
using System;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using Dapper;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Grid;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models
{
	public class AbsenceModel
	{
		/// <summary>
		/// Snapshot of the stored person row, taken in the constructor; `UpdatePersonOutOfOffice`
		/// reads it rather than reloading.
		/// </summary>
		private tPerson _person { get; set; }

        public PersonDelegateGrid DelegateGrid { get; set; }

		/// <summary>
		/// Delegate person id; 0 or null means no delegate (see `UpdateDelegate`).
		/// </summary>
		public int? Delegate { get; set; }
		public bool IsOutOfOffice { get; set; }
		public CustomDateTimeModel OutOfOfficeSince { get; set; }
		public CustomDateTimeModel OutOfOfficeUntil { get; set; }

		public AbsenceModel()
        {
            _person = tPerson.Get(PersonPrincipal.CurrentPersonId);

            Delegate = _person.liPersonDelegatePersonId;

            // Time stamps in db could be wrong if person is out of office indefinitely but it is not saved
            if (_person.OutOfOfficeUntil != null && _person.OutOfOfficeUntil <= DateTime.UtcNow)
            {
                OutOfOfficeSince = new CustomDateTimeModel(null);
                OutOfOfficeUntil = new CustomDateTimeModel(null);
            }
            else
            {
                OutOfOfficeSince = new CustomDateTimeModel(_person.OutOfOfficeSince);
                OutOfOfficeUntil = new CustomDateTimeModel(_person.OutOfOfficeUntil);
            }

            // Counts as out of office when the stored flag is set, or when a start time lies in
            // the future and the end is open or also in the future. Example: flag false, Since
            // tomorrow, Until null gives true. Flag false, Since yesterday gives false.
            IsOutOfOffice = _person.IsOutOfOffice || (_person.OutOfOfficeSince != null && _person.OutOfOfficeSince > DateTime.UtcNow && (_person.OutOfOfficeUntil == null || _person.OutOfOfficeUntil > DateTime.UtcNow));

			SetGrid();
		}

		public void SetGrid()
		{
            DelegateGrid = new PersonDelegateGrid();
            (DelegateGrid as PersonDelegateGrid).LoadState();
		}


        public void UpdatePersonOutOfOffice()
        {
            int currentPersonId = PersonPrincipal.Current.LocalIdentity.Details.iPersonId;

            // Same rule as the constructor, applied to the snapshot. If neither the form nor the
            // stored state is out of office, there is nothing to clear or set.
            bool _isOutOfOfficeSaved = _person.IsOutOfOffice || (_person.OutOfOfficeSince != null && _person.OutOfOfficeSince > DateTime.UtcNow && (_person.OutOfOfficeUntil == null || _person.OutOfOfficeUntil > DateTime.UtcNow));

            if (!IsOutOfOffice && !_isOutOfOfficeSaved)
                return;

            // When the checkbox is off, both dates are sent as null so the stored period is
            // cleared.
            tPerson.SetOutOfOffice(currentPersonId,
                 !IsOutOfOffice ? null : OutOfOfficeSince.Value,
                 !IsOutOfOffice ? null : OutOfOfficeUntil.Value);
        }

        public void UpdateDelegate()
        {
            using (ScopeInfo scope = ConnectionScope.Get())
            {
                var conn = scope.Connection;
                var sql = @"
                    UPDATE tPerson SET liPersonDelegatePersonId = @DelegateId WHERE iPersonId = @PersonId";

                var param = new
                {
                    PersonId = PersonPrincipal.Current.LocalIdentity.Details.iPersonId,
                    DelegateId = Delegate == 0 ? (int?)null : Delegate
                };
                // Runs the UPDATE inside the scope's transaction; the integer result set is not
                // read.
                conn.Query<int>(sql, param, scope.Transaction);
            }
        }

        public void Execute()
		{
            // The delegate is saved before the out-of-office period; both use the current person's
            // id.
            UpdateDelegate();
            UpdatePersonOutOfOffice();
        }
	}
}
