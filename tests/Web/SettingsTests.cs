using System;
using System.Linq;
using System.Web;
using System.Web.Mvc;
using Dapper;
using Mimerex.API.Common;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Controllers.Admin;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.SettingsSD;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;
using Xunit;

namespace Mimerex.Tests.Web
{
    /// <summary>The service desk settings (tProperty, the global notification row), the settings check and the database maintenance.</summary>
    public class SettingsTests
    {
        [Fact]
        public void GeneralSettingsAreStored()
        {
            using (var web = new WebRequest())
            {
                var model = SettingsSDGeneralModel.Get();
                model.SubmissionMethod = model.SubmissionMethod == 2 ? 1 : 2;
                model.DefaultHtmlFontStyle = "font-family: Verdana; font-size: 10pt";
                model.ShowUsersPresence = false;
                var result = Assert.IsType<RedirectToRouteResult>(web.Controller<SettingsSDController>("General").General(model));
                Assert.Equal("SettingsSD", result.RouteValues["controller"]);

                var stored = SettingsSDGeneralModel.Get();
                Assert.Equal(model.SubmissionMethod, stored.SubmissionMethod);
                Assert.Equal("font-family: Verdana; font-size: 10pt", stored.DefaultHtmlFontStyle);
                Assert.False(stored.ShowUsersPresence);
                var settings = web.Controller<SettingsSDController>("General");
                Assert.Contains("value=\"font-family: Verdana; font-size: 10pt\"", web.Html(settings, settings.General()));
                var index = web.Controller<SettingsSDController>("Index");
                Assert.Contains("href=\"/SettingsSD/General\"", web.Html(index, index.Index()));
            }
        }

        [Fact]
        public void NotificationSettingsAreStoredInTheGlobalRowAndTheHeader()
        {
            using (var web = new WebRequest())
            {
                var model = SettingsSDNotificationsModel.Get();
                model.bHdSectionPersonNotifySolverOnHdTicketHdSectionChanged = !model.bHdSectionPersonNotifySolverOnHdTicketHdSectionChanged;
                model.notificationStyle.HTMLHeader = "<p>Header " + Guid.NewGuid() + "</p>";
                Assert.IsType<RedirectToRouteResult>(web.Controller<SettingsSDController>("Notifications").Notifications(model));
                Assert.IsType<RedirectToRouteResult>(web.Controller<SettingsSDController>("Notifications").Notifications(model));

                var stored = SettingsSDNotificationsModel.Get();
                Assert.Equal(model.bHdSectionPersonNotifySolverOnHdTicketHdSectionChanged, stored.bHdSectionPersonNotifySolverOnHdTicketHdSectionChanged);
                Assert.True(stored.bHdSectionPersonNotifySolverOnHdTicketPassed);
                Assert.Equal(model.notificationStyle.HTMLHeader, stored.notificationStyle.HTMLHeader);
                var settings = web.Controller<SettingsSDController>("Notifications");
                Assert.Contains(HttpUtility.HtmlEncode(model.notificationStyle.HTMLHeader) + "</textarea>", web.Html(settings, settings.Notifications()));
                Assert.Contains("&lt;p&gt;Edited&lt;/p&gt;</textarea>", web.Html(settings, settings.EditNotification("{\"HTMLHeader\":\"<p>Edited</p>\"}")));
                using (var scope = ConnectionScope.Get())
                    Assert.Equal(1, scope.Connection.ExecuteScalar<int>("SELECT COUNT(*) FROM tHdSectionPerson WHERE liHdSectionPersonHdSectionId IS NULL AND liHdSectionPersonPersonId IS NULL", null, scope.Transaction));
            }
        }

        [Fact]
        public void AttendanceToleranceMustBeANumberNotBelowZero()
        {
            using (var web = new WebRequest())
            {
                var settings = web.Controller<SettingsSDController>("Attendance");
                Assert.Contains(Localization.EnterPositiveNumber, web.Html(settings, settings.Attendance(new SettingsSDAttendanceModel { minutes = "-5" })));

                Assert.IsType<RedirectToRouteResult>(web.Controller<SettingsSDController>("Attendance").Attendance(new SettingsSDAttendanceModel { minutes = "15" }));
                Assert.Equal("15", SettingsSDAttendanceModel.Get().minutes);
                var page = web.Controller<SettingsSDController>("Attendance");
                Assert.Contains("value=\"15\"", web.Html(page, page.Attendance()));
                Assert.IsType<RedirectToRouteResult>(web.Controller<SettingsSDController>("Attendance").Attendance(new SettingsSDAttendanceModel { minutes = "0" }));
                Assert.Equal("0", SettingsSDAttendanceModel.Get().minutes);
            }
        }

        [Fact]
        public void SettingsCheckReportsAServiceWithoutASolverAndWarnsTheAdministrators()
        {
            // The service desk's section: the administrator reaches it through an SLA, and no solver stands for his role.
            string section;
            using (var c = new Microsoft.Data.SqlClient.SqlConnection(TestDb.ConnectionString))
                section = c.QuerySingle<string>("SELECT sHdSection FROM tHdSection WHERE iHdSectionId = @id", new { id = Mimerex.Tests.Sd.ServiceDesk.SectionId });
            using (var web = new WebRequest())
            {
                DbProperty.WebApp_ShowWarningForAdmins = false;
                var check = web.Controller<CheckSettingsController>("RunCheck");
                var result = Assert.IsType<PartialViewResult>(check.RunCheck());
                Assert.Contains(HttpUtility.HtmlEncode(section), web.Html(check, result));
                var model = Assert.IsType<Mimerex.ServiceDesk.ServiceDeskWebApp.Models.CheckSettings.CheckSettings>(result.Model);
                var coverage = Assert.Single(model.ReturnInvalidChecks().OfType<Mimerex.ServiceDesk.ServiceDeskWebApp.Models.CheckSettings.CheckSectionCoverageSettings>());
                Assert.Contains(coverage.Table, r => r.SectionName == section && r.Persons.Contains("Administrator"));
                Assert.True(DbProperty.WebApp_ShowWarningForAdmins);
                var page = web.Controller<CheckSettingsController>("Index");
                Assert.Contains("data-load=\"/CheckSettings/RunCheck\"", web.Html(page, page.Index()));
            }
        }

        [Fact]
        public void MaintenanceRebuildsTheReportViewsWithCustomColumnsUnderTheirTitles()
        {
            using (var web = new WebRequest())
            {
                var column = "Room" + Guid.NewGuid().ToString("N").Substring(0, 8);
                var item = new CustomItemEditModel { sTable = "tPersonCust", sColumn = column, sTitle = "Room " + column, DbTypeName = "nvarchar", Length = 20 };
                item.CreateOrUpdate();
                int person;
                using (var scope = ConnectionScope.Get())
                {
                    person = scope.Connection.ExecuteScalar<int>("INSERT INTO tPerson (sPerson) VALUES ('Roomed'); SELECT CAST(SCOPE_IDENTITY() AS int)", null, scope.Transaction);
                    scope.Connection.Execute("UPDATE tPersonCust SET [" + column + "] = 'A-1' WHERE liPersonId = @person", new { person }, scope.Transaction);
                }

                var maintenance = web.Controller<DbMaintenanceController>("UpdateReportViews");
                Assert.IsType<JsonResult>(maintenance.UpdateReportViews());
                using (var scope = ConnectionScope.Get())
                    Assert.Equal("A-1", scope.Connection.ExecuteScalar<string>("SELECT [Room " + column + "] FROM Query.tPerson WHERE iPersonId = @person", new { person }, scope.Transaction));

                // A title that a report view of the table already shows as a column is refused.
                var clash = new CustomItemEditModel { sTable = "tPersonCust", sColumn = "Other" + column, sTitle = "sPersonEmail", DbTypeName = "nvarchar", Length = 20 };
                var items = web.Controller<CustomItemController>("Edit");
                Assert.IsType<ViewResult>(items.Edit(clash, false));
                Assert.True(items.ModelState.ContainsKey("sTitle"));

                DbProperty.DbOptimization_LastRequestCreated = null;
                maintenance.OptimizePerformance();
                Assert.NotNull(DbProperty.DbOptimization_LastRequestCreated);
                var page = web.Controller<DbMaintenanceController>("Index");
                Assert.Contains(Localization.CurrentlyRunningFrom, web.Html(page, page.Index()));
                Assert.IsType<JsonResult>(maintenance.RepairDatabase());
            }
        }
    }
}
