/*
 * Edits the out-of-office period of a given person, such as someone who chose the current user as
 * delegate. The constructor loads the person's name and dates and proposes a start time when none
 * is active. `Execute` reloads the person and writes the edited dates through
 * `tPerson.SetOutOfOffice`.
 */
using System;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using Dapper;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Grid;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models
{
    public class OutOfOfficeModel
    {
		public int PersonId { get; set; }
		public string Name { get; set; }
        public CustomDateTimeModel OutOfOfficeSince_Delegate { get; set; }
        public CustomDateTimeModel OutOfOfficeUntil_Delegate { get; set; }

        /// <summary>
        /// Parameterless constructor leaves all properties unset; `Execute` then needs `PersonId`
        /// and both date models filled in by the caller.
        /// </summary>
        public OutOfOfficeModel()
		{ }

        public OutOfOfficeModel(int personId)
        {
            PersonId = personId;
            tPerson person = tPerson.Get(personId);
            Name = person.sPerson;

            // Time stamps in db could be wrong if person is out of office indefinitely but it is not saved
            if (person.OutOfOfficeSince == null || (person.OutOfOfficeUntil != null && person.OutOfOfficeUntil < DateTime.UtcNow))
            {
                DateTime now = DateTime.Now;
                // Subtracts the current time of day plus one minute from the same time tomorrow.
                // Example: 14:30:20 tomorrow minus 14:31:20 gives 23:59:00 today; the sub-second
                // part is kept.
                DateTime localNextDayMidnight = now.AddDays(1) - new TimeSpan(now.Hour, now.Minute + 1, now.Second);
                // The proposed start is built in local time and converted to UTC with the current
                // user's time zone details, not the edited person's.
                OutOfOfficeSince_Delegate = new CustomDateTimeModel(PersonPrincipal.Current.LocalIdentity.Details.ConvertLocalDateToUtc(localNextDayMidnight));
                OutOfOfficeUntil_Delegate = new CustomDateTimeModel(null);
            }
            else
            {
                OutOfOfficeSince_Delegate = new CustomDateTimeModel(person.OutOfOfficeSince);
                OutOfOfficeUntil_Delegate = new CustomDateTimeModel(person.OutOfOfficeUntil);
            }
        }

        public void Execute()
		{
            tPerson person = tPerson.Get(PersonId);            
            // Stored state read fresh from the database, using the same rule as `AbsenceModel`.
            bool _isOutOfOfficeSaved = person.IsOutOfOffice || (person.OutOfOfficeSince != null && person.OutOfOfficeSince > DateTime.UtcNow && (person.OutOfOfficeUntil == null || person.OutOfOfficeUntil > DateTime.UtcNow));

            // Nothing is written when no start date was entered and the person is not currently
            // marked out of office.
            if (!OutOfOfficeSince_Delegate.HasValue && !_isOutOfOfficeSaved)
                return;

            // Both values are written as entered; a null start with a stored out-of-office state
            // clears it.
            tPerson.SetOutOfOffice(person.iPersonId, OutOfOfficeSince_Delegate.Value, OutOfOfficeUntil_Delegate.Value);
		}
    }
}
