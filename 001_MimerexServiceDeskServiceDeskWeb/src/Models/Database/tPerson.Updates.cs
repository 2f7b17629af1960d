using System;
using System.Collections.Generic;
using System.Linq;
using Mimerex.API.Common;
using Mimerex.API.Utils;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;
using Mimerex.ServiceDesk.ServiceDeskWebApp.ViewModels.Admin;
using Dapper;
using Dapper.Contrib.Extensions;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database
{
    /// <summary>
    /// Writing people: the user administration, the profile copy, absence and attendance.
    /// </summary>
    public partial class tPerson
    {
        private CustomColumns _customColumns;

        /// <summary>
        /// The person's custom columns (tPersonCust).
        /// </summary>
        [Write(false)]
        public CustomColumns CustomColumns => _customColumns ?? (_customColumns = new CustomColumns(iPersonId, "tPersonCust"));

        /// <summary>
        /// Creates the user (iPersonId 0; the new id is written back to the model) or writes the
        /// edited fields over the stored ones, logging each changed field to the audit log; then
        /// saves the custom columns.
        /// </summary>
        public static void CreateOrUpdate(EditUserViewModel model)
        {
            using (var scope = ConnectionScope.Get())
            {
                scope.BeginTransaction();
                tPerson original = model.iPersonId == 0 ? null : scope.Connection.Get<tPerson>(model.iPersonId, scope.Transaction);
                tPerson person = original == null ? new tPerson { PersonBehaviorId = 1, dPersonCreated = DateTime.UtcNow } : (tPerson)original.MemberwiseClone();

                person.sPerson = model.sPerson;
                person.sPersonLogin = model.sPersonLogin;
                person.sPersonMobile = model.sPersonMobile;
                person.sPersonEmail = model.sPersonEmail;
                person.Email2 = model.Email2;
                person.sPersonPhone = model.sPersonPhone;
                person.Phone2 = model.Phone2;
                person.mPersonContact = model.mPersonContact;
                person.liAccountId = model.liAccountId;
                person.sPersonDepartment = model.sPersonDepartment;
                person.sPersonWorkPosition = model.sPersonWorkPosition;
                person.sPersonOffice = model.sPersonOffice;
                person.liPersonManagerPersonId = model.liPersonManagerPersonId;
                person.liPersonDelegatePersonId = model.liPersonDelegatePersonId;
                person.sPersonPersonalNumber = model.sPersonPersonalNumber;
                person.iPersonLocaleId = model.iPersonLocaleId;
                person.TimeZone = model.TimeZone;
                person.bPersonAccountDisabled = model.bPersonAccountDisabled;
                person.bPersonShared = model.bPersonShared;
                person.bHidden = model.bHidden;
                person.App = model.App;
                person.AadAppClientId = model.AadAppClientId;
                person.AadAppTenantId = model.AadAppTenantId;

                if (original == null)
                {
                    scope.Connection.Insert(person, scope.Transaction);
                    model.iPersonId = person.iPersonId;
                }
                else
                {
                    scope.Connection.Update(person, scope.Transaction);
                    var changes = DataComparator.ComparePerson(original, person).ToList();
                    if (changes.Any())
                    {
                        var entry = new List<KeyValuePair<string, string>> { new KeyValuePair<string, string>("Person", person.sPerson) };
                        entry.AddRange(changes.Select(c => new KeyValuePair<string, string>(c.PropertyName, $"{c.OldValue} -> {c.NewValue}")));
                        AuditLog.LogAuditRecord(AuditLog.MessageType.Edit, entry);
                    }
                }

                if (model.customCols != null)
                {
                    model.customCols.Id = person.iPersonId;
                    model.customCols.UpdateValues();
                }
                scope.CommitTransaction();
            }
        }

        /// <summary>
        /// Removes the person (with the time of removal) or brings a removed person back.
        /// </summary>
        public static void RemoveOrRecoverUser(int id, bool remove)
        {
            RemoveOrRecoverMultiple(id.ToString(), remove);
        }

        /// <summary>
        /// ids: comma-separated person ids.
        /// </summary>
        public static void RemoveOrRecoverMultiple(string ids, bool remove)
        {
            var idList = ids.ToIntList();
            if (idList.Count == 0)
                return;
            using (var scope = ConnectionScope.Get())
            {
                scope.Connection.Execute(remove
                        ? "UPDATE tPerson SET dPersonRemoved = GETUTCDATE() WHERE iPersonId IN @ids AND dPersonRemoved IS NULL"
                        : "UPDATE tPerson SET dPersonRemoved = NULL WHERE iPersonId IN @ids",
                    new { ids = idList }, scope.Transaction);
            }
        }

        public static void ShowOrHideUser(int id, bool hide)
        {
            SetHidden(new List<int> { id }, hide);
        }

        public static void HideMultiple(string ids)
        {
            SetHidden(ids.ToIntList(), true);
        }

        public static void ShowMultiple(string ids)
        {
            SetHidden(ids.ToIntList(), false);
        }

        private static void SetHidden(List<int> ids, bool hide)
        {
            if (ids.Count == 0)
                return;
            using (var scope = ConnectionScope.Get())
            {
                scope.Connection.Execute("UPDATE tPerson SET bHidden = @hide WHERE iPersonId IN @ids",
                    new { ids, hide }, scope.Transaction);
            }
        }

        /// <summary>
        /// Gives the person the settings profile of the model person: the person's profile values
        /// (not the backups) are replaced by copies of the model person's.
        /// </summary>
        public static void SetProfile(int personId, int modelPersonId)
        {
            using (var scope = ConnectionScope.Get())
            {
                scope.BeginTransaction();
                scope.Connection.Execute("DELETE FROM ProfileValue WHERE PersonId = @personId AND [Backup] = 0",
                    new { personId }, scope.Transaction);
                scope.Connection.Execute(@"INSERT INTO ProfileValue (PersonId, ValueName, StringValue, IntValue, [Backup])
                    SELECT @personId, ValueName, StringValue, IntValue, 0 FROM ProfileValue WHERE PersonId = @modelPersonId AND [Backup] = 0",
                    new { personId, modelPersonId }, scope.Transaction);
                scope.CommitTransaction();
            }
        }

        /// <summary>
        /// Out of office from since until until (UTC); with both null the person is back.
        /// </summary>
        public static void SetOutOfOffice(int personId, DateTime? since, DateTime? until)
        {
            using (var scope = ConnectionScope.Get())
            {
                scope.Connection.Execute(@"UPDATE tPerson SET OutOfOfficeSince = @since, OutOfOfficeUntil = @until,
                    IsOutOfOffice = CASE WHEN @since IS NULL AND @until IS NULL THEN 0 ELSE 1 END
                    WHERE iPersonId = @personId",
                    new { personId, since, until }, scope.Transaction);
            }
        }

        /// <summary>
        /// Starts a work interval now, unless one is open.
        /// </summary>
        public static void AttendanceTurnOn(int personId)
        {
            using (var scope = ConnectionScope.Get())
            {
                scope.Connection.Execute(@"
                    INSERT INTO tWorkTime (liPersonId, dStart, dCreated, liCreatedPersonId, dModified, liModifiedPersonId)
                    SELECT @personId, GETUTCDATE(), GETUTCDATE(), @personId, GETUTCDATE(), @personId
                    WHERE NOT EXISTS (SELECT 1 FROM tWorkTime WHERE liPersonId = @personId AND dStop IS NULL)",
                    new { personId }, scope.Transaction);
            }
        }

        /// <summary>
        /// Ends the person's open work interval now.
        /// </summary>
        public void AttendanceTurnOff()
        {
            AttendanceTurnOff(iPersonId, null);
        }

        /// <summary>
        /// Ends the open work interval at stop (UTC), or now when stop is null.
        /// </summary>
        public static void AttendanceTurnOff(int personId, DateTime? stop)
        {
            using (var scope = ConnectionScope.Get())
            {
                scope.Connection.Execute(@"UPDATE tWorkTime SET dStop = ISNULL(@stop, GETUTCDATE()), dModified = GETUTCDATE(), liModifiedPersonId = @personId
                    WHERE liPersonId = @personId AND dStop IS NULL",
                    new { personId, stop }, scope.Transaction);
            }
        }

        /// <summary>
        /// Start (UTC) of the person's open work interval; null when the person is not working.
        /// </summary>
        public DateTime? AttendanceStarted(int personId)
        {
            using (var scope = ConnectionScope.Get())
            {
                return scope.Connection.Query<DateTime?>("SELECT dStart FROM tWorkTime WHERE liPersonId = @personId AND dStop IS NULL",
                    new { personId }, scope.Transaction).FirstOrDefault();
            }
        }

        public bool IsWorking()
        {
            return IsWorking(iPersonId);
        }

        public bool IsWorkingOverMignight()
        {
            return IsWorkingOverMidnight(iPersonId);
        }
    }
}
