/*
 * Settings models for a service desk's languages and default time zone, each reading or writing
 * the database through Dapper queries on its own ConnectionScope. Get loads the database language,
 * which is the tLocale row whose id equals the first intLangId in tblVersion, together with the
 * other enabled locales. Enable and Disable flip a locale's enabled flag, and Suggest searches the
 * disabled locales that could be added. The time zone side turns the stored
 * DbProperty.DefaultTimeZone uid into a display name, lists every zone and writes a new uid back.
 */
using Mimerex.API.Common;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;
using Dapper;
using System.Collections.Generic;
using System.Linq;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Settings
{
    public class LanguagesAndDefaultTimeZoneModel
    {
        public string DatabaseLanguage { get; set; }
        public List<Languages> Languages { get; set; }
        public int ImportComplete { get; set; }
        public string DefaultTimeZone
        {
            get
            {
                // The lookup runs on every read of the property, and it returns null when no
                // TimeZone row has the stored uid.
                using (ScopeInfo scope = ConnectionScope.Get())
                {
                    return scope.Connection.Query<string>(@"SELECT DisplayName FROM TimeZone WHERE [uid] = @timeZone", new { timeZone = DbProperty.DefaultTimeZone }, scope.Transaction).FirstOrDefault();
                }
            }
        }


        public static LanguagesAndDefaultTimeZoneModel Get()
        {
            LanguagesAndDefaultTimeZoneModel model = new LanguagesAndDefaultTimeZoneModel();
            using (ScopeInfo scope = ConnectionScope.Get())
            {
                // FirstOrDefault leaves DatabaseLanguage null if tblVersion is empty or its
                // language id has no tLocale row.
                model.DatabaseLanguage = scope.Connection.Query<string>(@"SELECT sLocale FROM tLocale WHERE iLocaleId = (SELECT TOP 1 intLangId FROM tblVersion)", null, scope.Transaction).FirstOrDefault();
                // The database language is excluded, so this list holds only the additional
                // enabled locales, sorted by name.
                model.Languages = scope.Connection.Query<Languages>(@"SELECT iLocaleId, sLocale
FROM tLocale
WHERE bLocaleEnabled = 1 AND iLocaleId NOT IN (SELECT TOP 1 intLangId FROM tblVersion)
ORDER BY sLocale", null, scope.Transaction).ToList();
            }
            model.ImportComplete = -1;

            return model;
        }


        public static bool Disable(int id)
        {
            using (ScopeInfo scope = ConnectionScope.Get())
            {
                // Query is used only to run the UPDATE, and its result is dropped; an unknown id
                // changes zero rows.
                scope.Connection.Query(@"
UPDATE tLocale 
SET bLocaleEnabled = 0
WHERE iLocaleId = @languageId", new { languageId = id }, scope.Transaction);
            }

            // The result is true whether or not a row changed.
            return true;
        }

    }

    public class Languages
    {
        public string sLocale { get; set; }
        public int iLocaleId { get; set; }

        public Languages() { }

        public Languages(string name, int id)
        {
            sLocale = name;
            iLocaleId = id;
        }
    }

    public class SuggestLanguage
    {
        public string name { get; set; }
        public int id { get; set; }

        public SuggestLanguage() { }

        public SuggestLanguage(string sLocale, int iLocaleId)
        {
            name = sLocale;
            id = iLocaleId;
        }
    }

    public class AddLanguageModel
    {
        public int iLocaleId { get; set; }

        public static IEnumerable<dynamic> Suggest(string pattern = "")
        {
            using (ScopeInfo scope = ConnectionScope.Get())
            {
                // A null pattern becomes empty, so LIKE '%%' matches every candidate.
                pattern = pattern ?? "";
                var sql = @"
SELECT iLocaleId, sLocale
FROM tLocale
WHERE bLocaleEnabled = 0 AND iLocaleId NOT IN (SELECT TOP 1 intLangId FROM tblVersion) AND sLocale LIKE '%' + @pattern + '%' collate Latin1_General_CI_AI
ORDER BY sLocale";
                return scope.Connection.Query(sql, new { pattern }, scope.Transaction);
            }
        }

        public static IEnumerable<dynamic> SuggestLocale(string pattern = null)
        {
            using (ScopeInfo scope = ConnectionScope.Get())
            {
                pattern = pattern ?? "";

                // This searches the vLang names instead, with no enabled filter, and orders by id.
                // It aliases the columns to the iLocaleId and sLocale names that the other queries
                // return.
                var sql = @"
SELECT intNameLangId iLocaleId, txtLang sLocale FROM vLang
WHERE txtLang LIKE '%' + @pattern + '%' collate Latin1_General_CI_AI
ORDER BY intNameLangId";

                return scope.Connection.Query(sql, new { pattern }, scope.Transaction);
            }
        }

        /// <summary>
        /// This mirrors Disable: it sets the flag back to 1 and returns true unconditionally.
        /// </summary>
        public static bool Enable(int id)
        {
            using (ScopeInfo scope = ConnectionScope.Get())
            {
                scope.Connection.Query(@"
UPDATE tLocale 
SET bLocaleEnabled = 1
WHERE iLocaleId = @languageId", new { languageId = id }, scope.Transaction);
            }

            return true;
        }
    }

    public class ModifyDefaultTimeZoneModel
    {
        public class TimeZoneItem
        {
            public string Id { get; set; }
            public string DisplayName { get; set; }
        }

        public ModifyDefaultTimeZoneModel()
        {
            // The current stored uid is copied at construction, so a view can preselect it.
            DefaultTimeZone = DbProperty.DefaultTimeZone;
        }

        public string ShowSelectedTimeZone { get; set; }
        public string DefaultTimeZone { get; set; }

        public IEnumerable<TimeZoneItem> AllTimeZones
        {
            get
            {
                using (ScopeInfo scope = ConnectionScope.Get())
                {
                    List<TimeZoneItem> lstTimeZoneItem = new List<TimeZoneItem>();

                    var timeZones = scope.Connection.Query(@"select [uid], DisplayName from TimeZone order by DisplayName", new { }, scope.Transaction);

                    // Each dynamic row maps to a typed item, and the uid column becomes Id.
                    lstTimeZoneItem.AddRange(timeZones.Select(timeZone => new TimeZoneItem
                    {
                        Id = timeZone.uid,
                        DisplayName = timeZone.DisplayName
                    }));

                    return lstTimeZoneItem;
                }
            }
        }

        public void SetNewDefaultTimeZone(string newTimeZone)
        {
            // Only DbProperty is written; this instance's DefaultTimeZone keeps its earlier value.
            DbProperty.DefaultTimeZone = newTimeZone;
        }
    }
}
