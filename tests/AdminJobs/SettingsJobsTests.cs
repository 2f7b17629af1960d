using System;
using System.Collections.Generic;
using System.Web.Mvc;
using Dapper;
using Microsoft.Data.SqlClient;
using Mimerex.API.Common;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Controllers.Admin;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Settings;
using Mimerex.Tests.AmJobs;
using Mimerex.Tests.Web;
using Xunit;

namespace Mimerex.Tests.AdminJobs
{
    /// <summary>
    /// The system settings (Settings/*): each page's form shows the stored values and, posted as the browser posts it,
    /// stores the changed ones. Settings that other jobs read are put back afterwards.
    /// </summary>
    public class SettingsJobsTests
    {
        private static string Page(string action, Func<SettingsController, ActionResult> get)
        {
            using (var web = new WebRequest())
            {
                var page = web.Controller<SettingsController>(action);
                return web.Html(page, get(page));
            }
        }

        /// <summary>The page's form posted with the changes to its POST action; the action's answer must be the way back to the menu.</summary>
        private static void Save<T>(string action, Func<SettingsController, ActionResult> get, Func<SettingsController, T, ActionResult> post, Dictionary<string, string> changes)
        {
            string form = Page(action, get);
            using (var web = new WebRequest("admin", PostedForm.Fields(form, "/Settings/" + action, changes)))
            {
                var controller = web.Controller<SettingsController>(action);
                var result = post(controller, PostedForm.Model<T>(controller));
                Assert.True(result is RedirectToRouteResult, WebRequest.Errors(controller));
            }
        }

        private static T Stored<T>(Func<T> get)
        {
            using (new WebRequest())
                return get();
        }

        [Fact]
        public void MenuLinksTheSettingsPagesAndTheCheckLoadsItsResult()
        {
            string menu = Page("Index", c => c.Index());
            foreach (var action in new[] { "SendingMessages", "WebApp", "WebServices", "ActiveDirectory", "PasswordPolicy", "DataAnalysis", "InsiderPreview", "CheckSettings" })
                Assert.Contains("href=\"/Settings/" + action + "\"", menu);
            Assert.Contains("data-load=\"/CheckSettings/RunCheck\"", Page("CheckSettings", c => c.CheckSettings()));
        }

        [Fact]
        public void SendingMessagesStoresTheMailServerItsSignInAndTheSender()
        {
            var before = Stored(SettingsSendingMessagesModel.Get);
            string sender = AmRows.Unique("desk") + "@example.com";
            try
            {
                Save<SettingsSendingMessagesModel>("SendingMessages", c => c.SendingMessages(), (c, m) => c.SendingMessages(m), new Dictionary<string, string>
                    { ["Smtp.sSmtpAddress"] = "mail.example.com", ["Smtp.AuthType"] = "0", ["Smtp.sSmtpLogin"] = "mailer", ["Smtp.sSmtpPswd"] = "s3cret", ["StandardSenderAddress"] = sender });
                using (var db = new SqlConnection(TestDb.ConnectionString))
                {
                    var smtp = db.QuerySingle("SELECT sSmtpAddress, AuthType, sSmtpLogin, sSmtpPswd FROM tSmtp");
                    Assert.Equal("mail.example.com", (string)smtp.sSmtpAddress);
                    Assert.Equal("s3cret", (string)smtp.sSmtpPswd);
                }
                Assert.Contains("value=\"" + sender + "\"", Page("SendingMessages", c => c.SendingMessages()));
            }
            finally
            {
                using (new WebRequest())
                    SettingsSendingMessagesModel.Save(before);
            }
        }

        [Fact]
        public void WebAppStoresItsAddressWithoutTheEndingSlashAndTheThemeChoice()
        {
            var before = Stored(SettingsWebAppModel.Get);
            try
            {
                Save<SettingsWebAppModel>("WebApp", c => c.WebApp(), (c, m) => c.WebApp(m, null, null), new Dictionary<string, string>
                    { ["WebAppUrl"] = "https://desk.example.com/mimerex/", ["SelectedTheme"] = "3", ["AllowUsersToChangeTheme"] = "true" });
                var stored = Stored(SettingsWebAppModel.Get);
                Assert.Equal("https://desk.example.com/mimerex", stored.WebAppUrl);
                Assert.Equal(3, stored.SelectedTheme);
                Assert.True(stored.AllowUsersToChangeTheme);
                Assert.Contains("<option selected=\"selected\" value=\"3\">", Page("WebApp", c => c.WebApp()));
            }
            finally
            {
                using (new WebRequest())
                {
                    DbProperty.WebAppUrl = before.WebAppUrl;
                    DbProperty.WebApp_DefaultThemeId = before.SelectedTheme;
                    DbProperty.WebApp_AllowThemeChange = before.AllowUsersToChangeTheme;
                }
            }
        }

        [Fact]
        public void WebAppStoresTheCompanyLogoAndRemovesIt()
        {
            string logo = AmRows.Unique("logo") + ".png";
            using (var web = new WebRequest())
                Assert.IsType<RedirectToRouteResult>(web.Controller<SettingsController>("WebApp").WebApp(SettingsWebAppModel.Get(), new Mimerex.Tests.AmScreens.PostedFile(new byte[] { 137, 80, 78, 71 }, logo), null));
            Assert.Contains(logo, Page("WebApp", c => c.WebApp()));

            Save<SettingsWebAppModel>("WebApp", c => c.WebApp(), (c, m) => c.WebApp(m, null, null), new Dictionary<string, string> { ["LogoWasDeleted"] = "true" });
            Assert.Equal(0, Stored(() => DbProperty.WebApp_CompanyLogo_BackgroundImageDocumentId));
            Assert.DoesNotContain(logo, Page("WebApp", c => c.WebApp()));
        }

        [Fact]
        public void WebServicesStoreTheRestApiAddressAndTheOcrStartDate()
        {
            string url = "https://" + AmRows.Unique("api") + ".example.com/";
            string before = Stored(() => DbProperty.RestApiUrl);
            try
            {
                Save<SettingsWebServicesModel>("WebServices", c => c.WebServices(), (c, m) => c.WebServices(m), new Dictionary<string, string>
                    { ["RestApiUrl"] = url, ["OcrEndpointUrl"] = "https://ocr.example.com/", ["OcrStartDate.RfcLocalDate"] = "2026-03-01" });
                Assert.Equal((DateTime?)new DateTime(2026, 3, 1), Stored(() => DbProperty.OcrProcessingFromDate));
                string page = Page("WebServices", c => c.WebServices());
                Assert.Contains("value=\"" + url + "\"", page);
                Assert.Contains("value=\"2026-03-01\"", page);
            }
            finally
            {
                using (new WebRequest())
                {
                    DbProperty.RestApiUrl = before;
                    DbProperty.AzureComputerVisionEndpointUrl = null;
                }
            }
        }

        [Fact]
        public void WebhooksListsTheWebhooks()
        {
            string name = AmRows.Unique("Hook");
            using (var db = new SqlConnection(TestDb.ConnectionString))
                db.Execute("INSERT INTO Webhook (Name, TopicId, Url, Enabled, Created) VALUES (@name, 1, 'https://hooks.example.com/', 1, GETUTCDATE())", new { name });
            Assert.Contains(name, Page("Webhooks", c => c.Webhooks()));
        }

        [Fact]
        public void ActiveDirectoryStoresTheServerAndTheDefaultDomain()
        {
            var before = Stored(SettingsActiveDirectoryModel.Get);
            try
            {
                Save<SettingsActiveDirectoryModel>("ActiveDirectory", c => c.ActiveDirectory(), (c, m) => c.ActiveDirectory(m), new Dictionary<string, string>
                    { ["ActiveDirectoryServer"] = "ldap://dc1.example.com", ["DefaultDomain"] = "EXAMPLE", ["ImportPortraits"] = "true" });
                var stored = Stored(SettingsActiveDirectoryModel.Get);
                Assert.Equal("ldap://dc1.example.com", stored.ActiveDirectoryServer);
                Assert.True(stored.ImportPortraits);
                Assert.Contains("value=\"EXAMPLE\"", Page("ActiveDirectory", c => c.ActiveDirectory()));
            }
            finally
            {
                using (new WebRequest())
                    SettingsActiveDirectoryModel.Save(before);
            }
        }

        [Fact]
        public void PasswordPolicyStoresItsRulesAndRefusesALengthThatIsNoNumber()
        {
            var before = Stored(SettingsPasswordPolicyModel.Get);
            try
            {
                Save<SettingsPasswordPolicyModel>("PasswordPolicy", c => c.PasswordPolicy(), (c, m) => c.PasswordPolicy(m), new Dictionary<string, string>
                    { ["PasswordMinimumLength"] = "11", ["PasswordHistoryCount"] = "4" });
                Assert.Equal(11, Stored(() => DbProperty.PasswordMinimumLength));
                Assert.Contains("value=\"4\"", Page("PasswordPolicy", c => c.PasswordPolicy()));

                string form = Page("PasswordPolicy", c => c.PasswordPolicy());
                using (var web = new WebRequest("admin", PostedForm.Fields(form, "/Settings/PasswordPolicy", new Dictionary<string, string> { ["PasswordMinimumLength"] = "eight" })))
                {
                    var controller = web.Controller<SettingsController>("PasswordPolicy");
                    var result = controller.PasswordPolicy(PostedForm.Model<SettingsPasswordPolicyModel>(controller));
                    Assert.Contains("value=\"eight\"", web.Html(controller, Assert.IsType<ViewResult>(result)));
                    Assert.True(controller.ModelState.ContainsKey("PasswordMinimumLength"));
                }
                Assert.Equal(11, Stored(() => DbProperty.PasswordMinimumLength));
            }
            finally
            {
                using (new WebRequest())
                    SettingsPasswordPolicyModel.Save(before);
            }
        }

        [Fact]
        public void DataAnalysisStoresItsServerAndDatabase()
        {
            string database = AmRows.Unique("Analysis");
            Save<SettingsDataAnalysisModel>("DataAnalysis", c => c.DataAnalysis(), (c, m) => c.DataAnalysis(m), new Dictionary<string, string>
                { ["Server"] = "olap.example.com", ["Database"] = database });
            Assert.Equal("olap.example.com", Stored(() => DbProperty.AnalysisServer));
            Assert.Contains("value=\"" + database + "\"", Page("DataAnalysis", c => c.DataAnalysis()));
        }

        [Fact]
        public void InsiderPreviewIsTurnedOnAndOff()
        {
            try
            {
                Save<InsiderPreviewModel>("InsiderPreview", c => c.InsiderPreview(), (c, m) => c.InsiderPreview(m), new Dictionary<string, string> { ["Enabled"] = "true" });
                Assert.True(Stored(() => DbProperty.InsiderPreview));
                Assert.Contains("checked=\"checked\"", Page("InsiderPreview", c => c.InsiderPreview()));
                Save<InsiderPreviewModel>("InsiderPreview", c => c.InsiderPreview(), (c, m) => c.InsiderPreview(m), new Dictionary<string, string> { ["Enabled"] = "false" });
                Assert.False(Stored(() => DbProperty.InsiderPreview));
            }
            finally
            {
                using (new WebRequest())
                    DbProperty.InsiderPreview = false;
            }
        }
    }
}
