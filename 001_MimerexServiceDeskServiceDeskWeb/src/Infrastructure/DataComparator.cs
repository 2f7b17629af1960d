/*
 * Produces a field-by-field diff of two tPerson records. ComparePerson checks a fixed set of
 * person fields in a fixed order. For each field whose values differ, it appends a
 * PropertyChangeInfo holding the name from nameof and the old and new values as strings. Unchanged
 * fields add nothing, so identical records give an empty list. Both records must be non-null,
 * since every check reads members of each.
 */
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Settings;
using System;
using System.Collections.Generic;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure
{
    public static class DataComparator
    {
        /// <summary>
        /// Describes one changed field; PropertyName is required, while either value may be null,
        /// as when a text field goes from null to a value.
        /// </summary>
        public struct PropertyChangeInfo
        {
            public string PropertyName;
            public string OldValue;
            public string NewValue;

            public PropertyChangeInfo(string propertyName, string oldValue, string newValue)
            {
                // A null name throws ArgumentNullException; the values are stored as given,
                // without conversion or trimming.
                this.PropertyName = propertyName ?? throw new ArgumentNullException(nameof(propertyName));
                this.OldValue = oldValue;
                this.NewValue = newValue;
            }
        }

        /// <summary>
        /// Compare tPerson instances and return list of tuples with the ovrewritten properties
        /// </summary>
        /// <returns>Returns non-empty list only in case of any property overwrite. Else empty list</returns>
        public static IEnumerable<PropertyChangeInfo> ComparePerson(
            tPerson original,
            tPerson updated)
        {
            // Entries are appended in the order of the checks below, not alphabetically.
            var result = new List<PropertyChangeInfo>();

            {
                // String fields use the string != operator, an ordinal, case-sensitive value
                // comparison, so "A" versus "a" counts as a change and so does null versus an
                // empty string. Example: sPerson going from "A" to "B" adds ("sPerson", "A", "B").
                if (original.sPerson != updated.sPerson)
                {
                    // nameof yields just the member name, here "sPerson", not "original.sPerson".
                    result.Add(new PropertyChangeInfo(nameof(original.sPerson), original.sPerson, updated.sPerson));
                }

                if (original.sPersonLogin != updated.sPersonLogin)
                {
                    result.Add(new PropertyChangeInfo(nameof(original.sPersonLogin), original.sPersonLogin, updated.sPersonLogin));
                }

                if (original.sPersonEmail != updated.sPersonEmail)
                {
                    result.Add(new PropertyChangeInfo(nameof(original.sPersonEmail), original.sPersonEmail, updated.sPersonEmail));
                }

                if (original.sPersonPhone != updated.sPersonPhone)
                {
                    result.Add(new PropertyChangeInfo(nameof(original.sPersonPhone), original.sPersonPhone, updated.sPersonPhone));
                }

                if (original.sPersonMobile != updated.sPersonMobile)
                {
                    result.Add(new PropertyChangeInfo(nameof(original.sPersonMobile), original.sPersonMobile, updated.sPersonMobile));
                }

                if (original.sPersonOffice != updated.sPersonOffice)
                {
                    result.Add(new PropertyChangeInfo(nameof(original.sPersonOffice), original.sPersonOffice, updated.sPersonOffice));
                }

                if (original.sPersonDepartment != updated.sPersonDepartment)
                {
                    result.Add(new PropertyChangeInfo(nameof(original.sPersonDepartment), original.sPersonDepartment, updated.sPersonDepartment));
                }

                if (original.sPersonWorkPosition != updated.sPersonWorkPosition)
                {
                    result.Add(new PropertyChangeInfo(nameof(original.sPersonWorkPosition), original.sPersonWorkPosition, updated.sPersonWorkPosition));
                }

                // The password field is compared like any other, and on a difference both values
                // are copied into the result unchanged.
                if (original.sPersonPswd != updated.sPersonPswd)
                {
                    result.Add(new PropertyChangeInfo(nameof(original.sPersonPswd), original.sPersonPswd, updated.sPersonPswd));
                }

                if (original.mPersonContact != updated.mPersonContact)
                {
                    result.Add(new PropertyChangeInfo(nameof(original.mPersonContact), original.mPersonContact, updated.mPersonContact));
                }

                if (original.sPersonUrgentEmail != updated.sPersonUrgentEmail)
                {
                    result.Add(new PropertyChangeInfo(nameof(original.sPersonUrgentEmail), original.sPersonUrgentEmail, updated.sPersonUrgentEmail));
                }

                if (original.mPersonNotes != updated.mPersonNotes)
                {
                    result.Add(new PropertyChangeInfo(nameof(original.mPersonNotes), original.mPersonNotes, updated.mPersonNotes));
                }

                if (original.sPersonCountry != updated.sPersonCountry)
                {
                    result.Add(new PropertyChangeInfo(nameof(original.sPersonCountry), original.sPersonCountry, updated.sPersonCountry));
                }

                if (original.sPersonCountryAbbr != updated.sPersonCountryAbbr)
                {
                    result.Add(new PropertyChangeInfo(nameof(original.sPersonCountryAbbr), original.sPersonCountryAbbr, updated.sPersonCountryAbbr));
                }

                // Non-string fields are compared by their own type and become text only for the
                // record. Example: iPersonCountryCode going from 1 to 2 adds
                // ("iPersonCountryCode", "1", "2").
                if (original.iPersonCountryCode != updated.iPersonCountryCode)
                {
                    result.Add(new PropertyChangeInfo(nameof(original.iPersonCountryCode), (original.iPersonCountryCode).ToString(), updated.iPersonCountryCode.ToString()));
                }

                if (original.sPersonPreferredLanguage != updated.sPersonPreferredLanguage)
                {
                    result.Add(new PropertyChangeInfo(nameof(original.sPersonPreferredLanguage), original.sPersonPreferredLanguage, updated.sPersonPreferredLanguage));
                }

                if (original.sPersonCity != updated.sPersonCity)
                {
                    result.Add(new PropertyChangeInfo(nameof(original.sPersonCity), original.sPersonCity, updated.sPersonCity));
                }

                if (original.sPersonSID != updated.sPersonSID)
                {
                    result.Add(new PropertyChangeInfo(nameof(original.sPersonSID), original.sPersonSID, updated.sPersonSID));
                }

                // Manager, delegate, locale and account ids are recorded as text, so consumers
                // that need numbers must parse OldValue and NewValue back.
                if (original.liPersonManagerPersonId != updated.liPersonManagerPersonId)
                {
                    result.Add(new PropertyChangeInfo(nameof(original.liPersonManagerPersonId), (original.liPersonManagerPersonId).ToString(), updated.liPersonManagerPersonId.ToString()));
                }

                if (original.sPersonPersonalNumber != updated.sPersonPersonalNumber)
                {
                    result.Add(new PropertyChangeInfo(nameof(original.sPersonPersonalNumber), original.sPersonPersonalNumber, updated.sPersonPersonalNumber));
                }

                if (original.liPersonDelegatePersonId != updated.liPersonDelegatePersonId)
                {
                    result.Add(new PropertyChangeInfo(nameof(original.liPersonDelegatePersonId), (original.liPersonDelegatePersonId).ToString(), updated.liPersonDelegatePersonId.ToString()));
                }

                if (original.iPersonLocaleId != updated.iPersonLocaleId)
                {
                    result.Add(new PropertyChangeInfo(nameof(original.iPersonLocaleId), (original.iPersonLocaleId).ToString(), updated.iPersonLocaleId.ToString()));
                }

                if (original.liAccountId != updated.liAccountId)
                {
                    result.Add(new PropertyChangeInfo(nameof(original.liAccountId), (original.liAccountId).ToString(), updated.liAccountId.ToString()));
                }

                // TimeZone, Email2 and Phone2 are strings passed through as they are.
                if (original.TimeZone != updated.TimeZone)
                {
                    result.Add(new PropertyChangeInfo(nameof(original.TimeZone), original.TimeZone, updated.TimeZone));
                }

                if (original.Email2 != updated.Email2)
                {
                    result.Add(new PropertyChangeInfo(nameof(original.Email2), original.Email2, updated.Email2));
                }
                
                if (original.Phone2 != updated.Phone2)
                {
                    result.Add(new PropertyChangeInfo(nameof(original.Phone2), original.Phone2, updated.Phone2));
                }

                // A disabled flag flipping from false to true is recorded as "False" and "True".
                if (original.bPersonAccountDisabled != updated.bPersonAccountDisabled)
                {
                    result.Add(new PropertyChangeInfo(nameof(original.bPersonAccountDisabled), original.bPersonAccountDisabled.ToString(), updated.bPersonAccountDisabled.ToString()));
                }

                // App is converted with a direct ToString call, unlike the two Aad fields below.
                if (original.App != updated.App)
                {
                    result.Add(new PropertyChangeInfo(nameof(original.App), original.App.ToString(), updated.App.ToString()));
                }
                
                // The null-conditional call stores a missing id as null instead of calling
                // ToString on it; null to a set id gives OldValue null.
                if (original.AadAppClientId != updated.AadAppClientId)
                {
                    result.Add(new PropertyChangeInfo(nameof(original.AadAppClientId), original.AadAppClientId?.ToString(), updated.AadAppClientId?.ToString()));
                }

                if (original.AadAppTenantId != updated.AadAppTenantId)
                {
                    result.Add(new PropertyChangeInfo(nameof(original.AadAppTenantId), original.AadAppTenantId?.ToString(), updated.AadAppTenantId?.ToString()));
                }
            }
            
            // An empty list means none of the checked fields differ; fields outside this set are
            // never compared.
            return result;
        }
    }
}
