/*
 * Loads one person row, joined with its account name, into an editable model together with that
 * person's custom columns from "tPersonCust". It also builds the lists behind the edit form's
 * locale and time zone dropdowns and its profile and manager search boxes. Each static method
 * opens its own ConnectionScope and runs its Dapper queries on that scope's connection and
 * transaction. ToEditUserViewModel turns the loaded model into the form's view model through the
 * shared AutoMapper configuration, and the nested profile defines that mapping.
 */
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.Mvc;
using Mimerex.API.Common;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.ViewModels.Admin;
using AutoMapper;
using System.Collections;
using System;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Dapper;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models
{
    public class EditUserModel : tPerson
    {
        /// <summary>
        /// Overrides the base name so that it carries a localized display label and is required
        /// during model validation.
        /// </summary>
        [System.ComponentModel.DataAnnotations.Display(Name = "Person", ResourceType = typeof(Localization))]
        [System.ComponentModel.DataAnnotations.Required]
        public override string sPerson { get; set; }
        public CustomColumns customCols { get; set; }
        public string Organization { get; set; }
        public EditUserModel()
        {
            // A new, unsaved user starts with custom columns built without a person id.
            customCols = new CustomColumns(true, "tPersonCust");
        }

        public static EditUserModel GetPerson(int id)
        {
            // An id of 0 means a new user, so a blank model is returned without touching the
            // database.
            if (id == 0)
            {
                return new EditUserModel();
            }
            using (var scope = ConnectionScope.Get())
            {
                // The LEFT JOIN still loads persons with no account, leaving Organization null.
                // SingleOrDefault returns null when no row matches.
                var result = scope.Connection.Query<EditUserModel>(@"
                    SELECT tPerson.*, tAccount.sAccount Organization FROM tPerson LEFT JOIN tAccount ON tAccount.iAccountId = tPerson.liAccountId WHERE iPersonId = @iPersonId", new { iPersonId = id }, scope.Transaction).SingleOrDefault();
                // Custom columns are loaded only when the person exists; otherwise the caller
                // receives null.
                if (result != null)
                    result.customCols = new CustomColumns(id, "tPersonCust");
                return result;
            }
        }

        public static IEnumerable<SelectListItem> GetAllEnabledLocalesSelectListItems(int? selectedLocaleId)
        {
            using (var scope = ConnectionScope.Get())
            {
                // Only enabled locales are offered, sorted by name.
                IEnumerable<dynamic> locales = scope.Connection.Query(@"
                    select iLocaleId, sLocale from tLocale where bLocaleEnabled=1 order by sLocale
                    ", null, scope.Transaction);

                var result = new List<SelectListItem>();
                var defaultLocaleId = tLocale.GetDefaultDbLocaleId();
                // If no tLocale row matches the default id, FirstOrDefault yields null and the
                // first item's text is formatted with an empty value.
                var defaultLocaleText = scope.Connection.Query<string>(@"SELECT sLocale FROM tLocale WHERE iLocaleId = @defaultLocaleId", new { @defaultLocaleId = defaultLocaleId }, scope.Transaction).FirstOrDefault();
                // The first entry has an empty Value and stands for "use the default locale", with
                // the default locale's name shown in its text.
                result.Add(new SelectListItem
                {
                    Value = "",
                    Text = String.Format(Localization.MIMEREXLanguage, defaultLocaleText)
                });
                result.AddRange(from locale
                                in locales
                                select new SelectListItem
                                {
                                    // When selectedLocaleId is null, no locale is marked, so the
                                    // default entry is shown.
                                    Selected = (locale.iLocaleId == selectedLocaleId),
                                    Value = locale.iLocaleId.ToString(),
                                    Text = locale.sLocale

                                });

                return result;
            }
        }

        public static IEnumerable<SelectListItem> GetAllTimeZonesSelectListItems(string selectedTimeZone)
        {
            using (var scope = ConnectionScope.Get())
            {
                // FindSystemTimeZoneById throws if the stored default id is not a time zone known
                // to the system.
                var defaultTzId = TimeZoneInfo.FindSystemTimeZoneById(DbProperty.DefaultTimeZone).DisplayName;

                var result = new List<SelectListItem>();
                IEnumerable<dynamic> timezones = scope.Connection.Query(@"
                    select uid,DisplayName from TimeZone order by DisplayName
                    ", null, scope.Transaction);

                // The default entry's Value is a single space rather than an empty string, so any
                // code that reads this choice must test for " ".
                result.Add(new SelectListItem
                {
                    Value = " ",
                    Text = String.Format(Localization.DefaultTimeZone, defaultTzId)
                });
                result.AddRange(from timeZone
                                in timezones
                                select new SelectListItem
                                {
                                    // Rows are matched to the current setting by their uid string.
                                    Selected = (timeZone.uid == selectedTimeZone),
                                    Value = timeZone.uid,
                                    Text = timeZone.DisplayName

                                });

                return result;
            }
        }

        public static IEnumerable<dynamic> GetNewProfileComboBoxItems(string pattern = "")
        {
            using (var scope = ConnectionScope.Get())
            {
                // A null pattern becomes empty so that the procedure is never passed a NULL
                // sample.
                if (pattern == null)
                    pattern = string.Empty;
                // The temp table captures spPersonSearch's output, and its IDENTITY column records
                // the procedure's row order. The final SELECT joins back to tPerson to add the
                // portrait hash and sorts on that column. The filter keeps guests and persons who
                // have ProfileValue rows or a PersonBehaviorId of 2 or 3.
                string query = @"
CREATE TABLE #SuggestProfile
(
    PersonId INT,
    PersonEmail NVARCHAR(255),
    PersonEmail2 NVARCHAR(255),
    DisplayLine1 NVARCHAR(MAX),
    DisplayLine2 NVARCHAR(MAX),
    DisplaySingleLine NVARCHAR(MAX),
    [Order] int IDENTITY
)

INSERT INTO #SuggestProfile
                    exec spPersonSearch @sample = @pattern, @accountId = NULL, @guest = 1, @personId = NULL, @where =' 
                    AND p.iPersonId in
                    (select PersonId iPersonId FROM ProfileValue
					UNION select iPersonId from tPerson where PersonBehaviorId in (2,3))', @onlyCustomizableUsers=0

SELECT
S.PersonId,
S.PersonEmail,
S.PersonEmail2,
S.DisplayLine1,
S.DisplayLine2,
S.DisplaySingleLine,
PersonPortraitHash
FROM #SuggestProfile S
JOIN tPerson P ON S.PersonId = P.iPersonId
ORDER BY S.[Order] ASC

";

                var output = scope.Connection.Query<dynamic>(query, new { pattern = pattern }, scope.Transaction);
                return output;
            }
        }

        public static IEnumerable<dynamic> GetNewManagerComboBoxItems(int personId, string pattern = "", bool includeGuest = true)
        {
            using (var scope = ConnectionScope.Get())
            {
                if (pattern == null)
                    pattern = string.Empty;
                // personId and includeGuest are written directly into the SQL text. The filter
                // removes the person themself and anyone who already has that person as manager.
                // For example, with personId 7, candidates 7 and every employee in a PersonManager
                // row with ManagerPersonId 7 are excluded.
                string query = $@"
CREATE TABLE #SuggestManager
(
    PersonId INT,
    PersonEmail NVARCHAR(255),
    PersonEmail2 NVARCHAR(255),
    DisplayLine1 NVARCHAR(MAX),
    DisplayLine2 NVARCHAR(MAX),
    DisplaySingleLine NVARCHAR(MAX),
    [Order] int IDENTITY
)

INSERT INTO #SuggestManager
                    exec spPersonSearch @sample = @pattern, @accountId = NULL, @guest = {(includeGuest ? 1 : 0)}, @personId = NULL, @where = '
                    AND p.iPersonId in
                    (SELECT iPersonId FROM tPerson WHERE iPersonId != {personId} AND NOT EXISTS(SELECT * FROM PersonManager WHERE EmployeePersonId = iPersonId AND ManagerPersonId = {personId}))'
SELECT
S.PersonId,
S.PersonEmail,
S.PersonEmail2,
S.DisplayLine1,
S.DisplayLine2,
S.DisplaySingleLine,
PersonPortraitHash
FROM #SuggestManager S
JOIN tPerson P ON S.PersonId = P.iPersonId
ORDER BY S.[Order] ASC


";

                var output = scope.Connection.Query<dynamic>(query, new { personId = personId, pattern = pattern }, scope.Transaction);
                return output;
            }
        }

        public EditUserViewModel ToEditUserViewModel()
        {
            // A new mapper is created from the shared configuration on each call.
            var mapper = AutoMapperConfig.Configuration.CreateMapper();
            return mapper.Map<EditUserViewModel>(this);
        }

        private class AutoMapperProfile : Profile
        {
            public AutoMapperProfile()
            {
                // For example, an AadAppClientId of "abc" gives Aad, while null or "" gives Other.
                CreateMap<EditUserModel, EditUserViewModel>()
                      .ForMember(dest => dest.AppAccountTypeField, m => m.MapFrom(src => (!string.IsNullOrEmpty(src.AadAppClientId) && !string.IsNullOrEmpty(src.AadAppClientId) ? EditUserViewModel.AppAccountType.Aad : EditUserViewModel.AppAccountType.Other)));
            }

        }




    }
}
