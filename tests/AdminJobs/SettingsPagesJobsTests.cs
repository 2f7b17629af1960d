using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web.Mvc;
using Dapper;
using Microsoft.Data.SqlClient;
using Mimerex.API.Common;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Controllers.Admin;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Settings;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;
using Mimerex.ServiceDesk.ServiceDeskWebApp.ViewModels.Admin.Settings;
using Mimerex.Tests.AmScreens;
using Mimerex.Tests.Web;
using NPOI.XSSF.UserModel;
using Xunit;

namespace Mimerex.Tests.AdminJobs
{
    /// <summary>The system settings' pages: languages and the default time zone, the document for translation, integrated authentication's IP ranges and the advanced settings.</summary>
    public class SettingsPagesJobsTests
    {
        /// <summary>A language of tLocale (made again), enabled or not.</summary>
        private static void Locale(SqlConnection db, int id, string name, bool enabled)
        {
            db.Execute("DELETE FROM tLocalization WHERE iLocaleId = @id; DELETE FROM tLocale WHERE iLocaleId = @id; INSERT INTO tLocale (iLocaleId, sLocale, bLocaleEnabled) VALUES (@id, @name, @enabled)", new { id, name, enabled });
        }

        /// <summary>The page of an action of SettingsController, rendered.</summary>
        private static string Page(WebRequest web, string action, Func<SettingsController, ActionResult> call)
        {
            var settings = web.Controller<SettingsController>(action);
            return web.Html(settings, call(settings));
        }

        [Fact]
        public void LanguageIsEnabledListedAndDisabled()
        {
            using var db = new SqlConnection(TestDb.ConnectionString);
            Locale(db, 1031, "German", false);
            using var web = new WebRequest();
            Assert.Contains("<option value=\"1031\">German</option>", Page(web, "LanguagesAndTimeZone", s => s.LanguagesAndTimeZone()));

            Assert.IsType<RedirectToRouteResult>(web.Controller<SettingsController>("AddLanguage").AddLanguage(new AddLanguageModel { iLocaleId = 1031 }));
            Assert.Contains("action=\"/Settings/DisableLanguage/1031\"", Page(web, "LanguagesAndTimeZone", s => s.LanguagesAndTimeZone()));

            Assert.IsType<RedirectToRouteResult>(web.Controller<SettingsController>("DisableLanguage").DisableLanguage(1031));
            Assert.Equal(0, db.ExecuteScalar<int>("SELECT bLocaleEnabled FROM tLocale WHERE iLocaleId = 1031"));
        }

        [Fact]
        public void DefaultTimeZoneIsChangedOnItsForm()
        {
            string form;
            using (var web = new WebRequest())
                form = Page(web, "LanguagesAndTimeZone", s => s.LanguagesAndTimeZone());
            try
            {
                using (var web = new WebRequest("admin", PostedForm.Fields(form, "/Settings/ModifyDefaultTimeZone", new Dictionary<string, string> { ["DefaultTimeZone"] = "Europe/Prague" })))
                {
                    var settings = web.Controller<SettingsController>("ModifyDefaultTimeZone");
                    Assert.IsType<RedirectToRouteResult>(settings.ModifyDefaultTimeZone(PostedForm.Model<ModifyDefaultTimeZoneModel>(settings)));
                    Assert.Equal("Europe/Prague", DbProperty.DefaultTimeZone);
                    Assert.Contains(string.Format(Localization.DefaultTimeZone, "(UTC+01:00) Prague"), Page(web, "LanguagesAndTimeZone", s => s.LanguagesAndTimeZone()));
                }
            }
            finally
            {
                using (new WebRequest())
                    DbProperty.DefaultTimeZone = "UTC";
            }
        }

        [Fact]
        public void TranslationDocumentIsExportedAndItsTranslationsImported()
        {
            using var db = new SqlConnection(TestDb.ConnectionString);
            Locale(db, 1029, "Czech", true);
            string text = "Printer jam " + Guid.NewGuid().ToString("N").Substring(0, 8);
            int type = db.ExecuteScalar<int>("INSERT INTO TicketType (TicketType) VALUES (@text); SELECT CAST(SCOPE_IDENTITY() AS int)", new { text });

            using var web = new WebRequest();
            var file = Assert.IsType<FileContentResult>(web.Controller<SettingsController>("ExportLanguages").ExportLanguages());
            var workbook = new XSSFWorkbook(new MemoryStream(file.FileContents));
            var sheet = workbook.GetSheetAt(0);
            int czech = sheet.GetRow(0).Cells.Single(c => c.StringCellValue == "Czech [1029]").ColumnIndex;
            var row = Enumerable.Range(1, sheet.LastRowNum).Select(sheet.GetRow).Single(r => r.GetCell(0).StringCellValue == "TicketType|" + type + "|TicketType");
            Assert.Equal(text, row.GetCell(1).StringCellValue);

            row.GetCell(czech).SetCellValue("Zaseknutá tiskárna");
            var changed = new MemoryStream();
            workbook.Write(changed, true);
            var page = Page(web, "ImportLanguages", s => s.ImportLanguages(new PostedFile(changed.ToArray(), "Translation.xlsx")));
            Assert.Contains(Localization.ImportTranslation + ": 1", page);
            Assert.Equal("Zaseknutá tiskárna", db.ExecuteScalar<string>("SELECT mLocalization FROM tLocalization WHERE sTable = 'TicketType' AND sAttribute = 'TicketType' AND iRecordId = @type AND iLocaleId = 1029", new { type }));
            Assert.Equal("Zaseknutá tiskárna", db.ExecuteScalar<string>("SELECT TicketType FROM TicketTypeLoc WHERE TicketTypeId = @type AND LocaleId = 1029", new { type }));
        }

        /// <summary>The IP range form (of the range id, or a new one) posted with the given fields; the action's answer.</summary>
        private static ActionResult SaveRange(int id, Dictionary<string, string> fields)
        {
            string form;
            using (var web = new WebRequest())
                form = Page(web, "IPRange", s => s.IPRange(id));
            using (var web = new WebRequest("admin", PostedForm.Fields(form, "/Settings/IPRange", fields)))
            {
                var settings = web.Controller<SettingsController>("IPRange");
                return settings.IPRange(PostedForm.Model<SettingsIPRangeModel>(settings));
            }
        }

        [Fact]
        public void IPRangeIsAddedListedAndEdited()
        {
            using var db = new SqlConnection(TestDb.ConnectionString);
            db.Execute("DELETE FROM IntegratedAuthIpRange WHERE FromIP = 168231168");
            Assert.IsType<JsonResult>(SaveRange(0, new Dictionary<string, string> { ["FromIPAddress"] = "10.7.1.0", ["ToIPAddress"] = "10.7.1.255" }));
            int id = db.QuerySingle<int>("SELECT id FROM IntegratedAuthIpRange WHERE FromIP = 168231168");
            using (var web = new WebRequest())
                Assert.Contains("10.7.1.255", Page(web, "IntegratedAuthentication", s => s.IntegratedAuthentication()));

            Assert.IsType<JsonResult>(SaveRange(id, new Dictionary<string, string> { ["ToIPAddress"] = "10.7.2.255" }));
            Assert.Equal(168231679L, db.QuerySingle<long>("SELECT ToIP FROM IntegratedAuthIpRange WHERE id = @id", new { id }));
        }

        [Fact]
        public void IPRangesAreDeleted()
        {
            using var db = new SqlConnection(TestDb.ConnectionString);
            var ids = new[] { 3232235777L, 3232235778L }.Select(ip => db.ExecuteScalar<int>("INSERT INTO IntegratedAuthIpRange (FromIP, ToIP) VALUES (@ip, @ip); SELECT CAST(SCOPE_IDENTITY() AS int)", new { ip })).ToList();
            using (var web = new WebRequest())
                Assert.IsType<JsonResult>(web.Controller<SettingsController>("DeleteIPRanges").DeleteIPRanges(string.Join(",", ids)));
            Assert.Equal(0, db.ExecuteScalar<int>("SELECT COUNT(*) FROM IntegratedAuthIpRange WHERE id IN @ids", new { ids }));
        }

        /// <summary>The advanced setting's form (of the tProperty row id, or a new one) posted with the given fields.</summary>
        private static ActionResult SaveSetting(int id, Dictionary<string, string> fields)
        {
            string form;
            using (var web = new WebRequest())
                form = Page(web, "AdvancedSetting", s => s.AdvancedSetting(id));
            using (var web = new WebRequest("admin", PostedForm.Fields(form, "/Settings/AdvancedSetting", fields)))
            {
                var settings = web.Controller<SettingsController>("AdvancedSetting");
                return settings.AdvancedSetting(PostedForm.Model<AddAdvancedSettingViewModel>(settings));
            }
        }

        [Fact]
        public void AdvancedSettingIsCreatedListedAndEdited()
        {
            using var db = new SqlConnection(TestDb.ConnectionString);
            const string name = "ServiceDeskAIAssistant.CalculateVectorsMaxCount";
            db.Execute("DELETE FROM tProperty WHERE sProperty = @name", new { name });
            Assert.IsType<JsonResult>(SaveSetting(0, new Dictionary<string, string> { ["Name"] = name, ["Value"] = "45" }));
            int id = db.QuerySingle<int>("SELECT id FROM tProperty WHERE sProperty = @name", new { name });
            using (var web = new WebRequest())
                Assert.Matches(name + @"\s*</div></td><td[^>]*><div[^>]*>\s*45\s*<", Page(web, "Advanced", s => s.Advanced()));

            Assert.IsType<JsonResult>(SaveSetting(id, new Dictionary<string, string> { ["Value"] = "60" }));
            Assert.Equal(60, db.QuerySingle<int>("SELECT iPropertyValue FROM tProperty WHERE id = @id", new { id }));
        }

        [Fact]
        public void AdvancedSettingsAreRemoved()
        {
            using var db = new SqlConnection(TestDb.ConnectionString);
            const string name = "ServiceDeskAIAssistant.CalculateVectorsHours";
            db.Execute("DELETE FROM tProperty WHERE sProperty = @name; INSERT INTO tProperty (sProperty, iPropertyValue) VALUES (@name, 12)", new { name });
            int id = db.QuerySingle<int>("SELECT id FROM tProperty WHERE sProperty = @name", new { name });
            using (var web = new WebRequest())
                Assert.IsType<JsonResult>(web.Controller<SettingsController>("DeleteAdvancedSettings").DeleteAdvancedSettings(id.ToString()));
            Assert.Equal(0, db.ExecuteScalar<int>("SELECT COUNT(*) FROM tProperty WHERE id = @id", new { id }));
        }
    }
}
