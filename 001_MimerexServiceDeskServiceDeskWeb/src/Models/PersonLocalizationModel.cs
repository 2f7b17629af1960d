/*
 * Loads the signed-in person's stored locale and time zone into bindable properties, builds the
 * option lists for choosing them, and writes the chosen values back. Execute runs the locale
 * update and then the time zone update. Each update uses one UPDATE with OUTPUT to read the old
 * and new values in a single round trip. After the locale update, the cached person details and JS
 * localization cache are refreshed and the thread cultures are reset. After the time zone update,
 * only the in-memory person's time zone is set. Both updates write an audit record only when the
 * value changed, and they swallow any audit failure.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading;
using System.Web;
using Dapper;
using System.Globalization;
using Mimerex.API.Common;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;


namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models
{
    public class PersonLocalizationModel
    {
        /// <summary>
        /// Seeds both properties from the current person's row, so the form shows the saved
        /// settings before any edit.
        /// </summary>
        public PersonLocalizationModel()
        {
            var person = tPerson.Get(PersonPrincipal.Current.LocalIdentity.Details.iPersonId);
            LocaleId = person.iPersonLocaleId;
            UserTimeZone = person.TimeZone;
        }

        /// <summary>
        /// Both properties must already hold the submitted values, for example from model binding,
        /// before this is called.
        /// </summary>
        public void Execute()
        {
            UpdateLocale();
            UpdateTimeZone();
        }

        public void UpdateLocale()
        {
            using (ScopeInfo cs = ConnectionScope.Get())
            {
                // Id 0 is the default-language entry built by AllEnabledLocales, and it is stored
                // as NULL the same as null is. For example, LocaleId 0 stores NULL and LocaleId 5
                // stores 5.
                int? newLocale = (LocaleId == null || LocaleId == 0) ? null : LocaleId;

                // The deleted and inserted columns give the before and after values for the audit
                // record. QueryFirst throws if no row matches the current person id, so nothing
                // after it runs in that case.
                dynamic updatedPerson = cs.Connection.QueryFirst(@"
                    UPDATE tPerson SET iPersonLocaleId = @NewLocaleId 
                    OUTPUT inserted.iPersonId, inserted.sPerson, deleted.iPersonLocaleId AS OldLocale, inserted.iPersonLocaleId AS NewLocale 
                    WHERE iPersonId = @PersonId", new { NewLocaleId = newLocale, PersonId = PersonPrincipal.CurrentPersonId }, cs.Transaction);

                // it is neccessary to refresh JS cached 
                PersonPrincipal.Current.LocalIdentity.InvalidateJSLocalizationCache();

                // PersonPrincipal.Current.LocalIdentity.Details geting settings person from cache
                // to refresh user settings, method RefreshPersonDetails must be called
                PersonPrincipal.Current.LocalIdentity.RefreshPersonDetails();

                // set culture to current thread for correct display of DateTime or number formatting
                Thread.CurrentThread.CurrentUICulture = new CultureInfo(PersonPrincipal.Current.LocalIdentity.Details.LocaleId());
                // Formatting culture follows the UI culture, so dates and numbers match the chosen
                // language for the rest of this request's thread.
                Thread.CurrentThread.CurrentCulture = Thread.CurrentThread.CurrentUICulture;

                // Audit log
                try
                {
                    // Saving the same value, including NULL over NULL, compares equal, so no audit
                    // entry is written.
                    if (updatedPerson != null && updatedPerson.OldLocale != updatedPerson.NewLocale)
                    {
                        var auditLogDetails = new List<KeyValuePair<string, string>>();
                        auditLogDetails.Add(new KeyValuePair<string, string>("Name", updatedPerson.sPerson));
                        auditLogDetails.Add(new KeyValuePair<string, string>("ID", updatedPerson.iPersonId.ToString()));
                        auditLogDetails.Add(new KeyValuePair<string, string>("Property name", "iPersonLocaleId"));
                        // The null-conditional keeps a NULL (default) locale as a null string
                        // instead of throwing.
                        auditLogDetails.Add(new KeyValuePair<string, string>("Original value", updatedPerson.OldLocale?.ToString()));
                        auditLogDetails.Add(new KeyValuePair<string, string>("New value", updatedPerson.NewLocale?.ToString()));

                        AuditLog.LogAuditRecord(AuditLog.MessageType.UserSettingChanged, auditLogDetails, true);
                    }
                }
                catch (Exception e)
                {
                    // ignored
                }
            }
        }

        public void UpdateTimeZone()
        {
            using (ScopeInfo cs = ConnectionScope.Get())
            {
                // Blank input becomes NULL, including the single-space id of the server-default
                // entry from AllTimeZones.
                if (string.IsNullOrWhiteSpace(UserTimeZone))
                    UserTimeZone = null;

                dynamic updatedPerson = cs.Connection.QueryFirst(@"
                    UPDATE tPerson SET TimeZone = @UserTimeZone 
                    OUTPUT inserted.iPersonId, inserted.sPerson, deleted.TimeZone AS OldTimeZone, inserted.TimeZone AS NewTimeZone
                    WHERE iPersonId = @PersonId", new { UserTimeZone, PersonId = PersonPrincipal.CurrentPersonId }, cs.Transaction);

                // Keeps the cached person in step with the new value without the full details
                // refresh that the locale update performs.
                PersonPrincipal.CurrentPerson.TimeZone = UserTimeZone;

                // Audit log
                try
                {
                    // As with the locale, a value saved unchanged writes no audit entry.
                    if (updatedPerson != null && updatedPerson.OldTimeZone != updatedPerson.NewTimeZone)
                    {
                        var auditLogDetails = new List<KeyValuePair<string, string>>();
                        auditLogDetails.Add(new KeyValuePair<string, string>("Name", updatedPerson.sPerson));
                        auditLogDetails.Add(new KeyValuePair<string, string>("ID", updatedPerson.iPersonId.ToString()));
                        auditLogDetails.Add(new KeyValuePair<string, string>("Property name", "TimeZone"));
                        auditLogDetails.Add(new KeyValuePair<string, string>("Original value", updatedPerson.OldTimeZone));
                        auditLogDetails.Add(new KeyValuePair<string, string>("New value", updatedPerson.NewTimeZone));

                        AuditLog.LogAuditRecord(AuditLog.MessageType.UserSettingChanged, auditLogDetails, true);
                    }
                }
                catch (Exception e)
                {
                    // ignored
                }
            }
        }

        #region Locale
        /// <summary>
        /// One entry in the locale choice list, where Id 0 means use the default database locale.
        /// </summary>
        public class PersonSettingsLocaleItem
        {
            public int Id { get; set; }
            public string Name { get; set; }
        }

        public int? LocaleId { get; set; }

        /// <summary>
        /// Each read runs fresh queries and returns a new list. The list starts with the default
        /// entry and is followed by the enabled locales sorted by name.
        /// </summary>
        public IEnumerable<PersonSettingsLocaleItem> AllEnabledLocales
        {
            get
            {
                using (ScopeInfo cs = ConnectionScope.Get())
                {
                    var allEnabledLocalesDb = cs.Connection.Query(@"
                        select iLocaleId, sLocale from tLocale where bLocaleEnabled=1 order by sLocale
                        ", new { }, cs.Transaction);

                    var allEnabledLocales = new List<PersonSettingsLocaleItem>();

                    int defaultLocaleId = tLocale.GetDefaultDbLocaleId();
                    // If the default id has no tLocale row, FirstOrDefault gives null and
                    // string.Format renders it as an empty name.
                    string defaultLocaleName = cs.Connection.Query<string>("SELECT sLocale FROM tLocale WHERE iLocaleId = @defaultLocaleId", new { defaultLocaleId }, cs.Transaction).FirstOrDefault();

                    allEnabledLocales.Add(new PersonSettingsLocaleItem
                    {
                        Id = 0,
                        Name = string.Format(Resources.Localization.MIMEREXLanguage, defaultLocaleName)
                    });

                    allEnabledLocales.AddRange(allEnabledLocalesDb.Select(locale => new PersonSettingsLocaleItem
                    {
                        Id = locale.iLocaleId,
                        Name = locale.sLocale
                    }));

                    return allEnabledLocales;
                }
            }
        }
        #endregion

        #region Time zone
        /// <summary>
        /// One entry in the time zone choice list, where Id holds the TimeZone table's uid.
        /// </summary>
        public class PersonSettingsTimeZoneItem
        {
            public string Id { get; set; }
            public string DisplayName { get; set; }
        }

        public string UserTimeZone { get; set; }

        public IEnumerable<PersonSettingsTimeZoneItem> AllTimeZones
        {
            get
            {
                using (ScopeInfo cs = ConnectionScope.Get())
                {
                    // FindSystemTimeZoneById throws if DbProperty.DefaultTimeZone is not a time
                    // zone id known to the server, so the whole list fails to build.
                    var no_DST_Time_Zone = TimeZoneInfo.FindSystemTimeZoneById(DbProperty.DefaultTimeZone).DisplayName;

                    var timeZones = new List<PersonSettingsTimeZoneItem>();

                    var TimeZonesFromDb = cs.Connection.Query(@"
                        select uid,DisplayName from TimeZone order by DisplayName
                        ", new { }, cs.Transaction);

                    // The single-space id counts as whitespace, so choosing this entry makes
                    // UpdateTimeZone store NULL.
                    timeZones.Add(new PersonSettingsTimeZoneItem
                    {
                        Id = " ",
                        DisplayName = string.Format(Resources.Localization.DefaultTimeZone, no_DST_Time_Zone)
                        //server time zone
                    });

                    // Database zones follow the default entry in DisplayName order, with uid as
                    // the value that UpdateTimeZone saves.
                    timeZones.AddRange(TimeZonesFromDb.Select(timeZone => new PersonSettingsTimeZoneItem
                    {
                        Id = timeZone.uid,
                        DisplayName = timeZone.DisplayName
                    }));

                    return timeZones;
                }
            }
        }
        #endregion
    }
}
