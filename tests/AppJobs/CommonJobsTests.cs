using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Web.Mvc;
using Dapper;
using Mimerex.Global.Performance;
using Mimerex.Global.Performance.Models;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Controllers.Common;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using Mimerex.Tests.AmJobs;
using Mimerex.Tests.Sd;
using Mimerex.Tests.Web;
using Xunit;

namespace Mimerex.Tests.AppJobs
{
    /// <summary>The jobs of the common screens: the main page, the suggestions of custom values, health and performance reports.</summary>
    public class CommonJobsTests
    {
        [Fact]
        public void ValuesOfACustomColumnAreSuggestedAndLookedUp()
        {
            int columnId, red;
            using (var connection = AmRows.Open())
            {
                columnId = connection.ExecuteScalar<int>("insert into tColumn (sTable, sColumn, sTitle, Type, bUseColumnValue) values ('tHdTicketCust', @name, 'Colour', 'nvarchar', 1); select cast(SCOPE_IDENTITY() as int)", new { name = AmRows.Unique("Colour") });
                red = connection.ExecuteScalar<int>("insert into tColumnValue (liColumnId, mColumnValue, nOrder) values (@columnId, 'Red', 1); select cast(SCOPE_IDENTITY() as int)", new { columnId });
                connection.Execute("insert into tColumnValue (liColumnId, mColumnValue, nOrder, liHdSectionId) values (@columnId, 'Reddish', 2, 999)", new { columnId });
                connection.Execute("insert into tColumnValue (liColumnId, mColumnValue, nOrder) values (@columnId, 'Blue', 3)", new { columnId });
            }
            using (var web = new WebRequest())
            {
                var values = web.Controller<CustomValuesController>("Suggest");
                IEnumerable<tColumnValue> Suggest(int? sectionId) => (IEnumerable<tColumnValue>)values.Suggest(new CustomValuesSuggestQuery { Type = "suggestion", ColumnId = columnId, SectionId = sectionId, Query = "Red" }).Data;
                Assert.Equal(new[] { "Red" }, Suggest(null).Select(v => v.mColumnValue));
                Assert.Equal(new[] { "Red", "Reddish" }, Suggest(999).Select(v => v.mColumnValue));

                var found = (List<tColumnValue>)values.Suggest(new CustomValuesSuggestQuery { Type = "value", ColumnType = "string", ColumnId = columnId, Query = "Red;Green", Delimiter = ";" }).Data;
                Assert.Equal(red, found[0].iColumnValueId);
                Assert.Equal("Green", found[1].LocalizedColumnValue);
            }
        }

        [Fact]
        public void MainPageShowsTheRequestersTicketsAndItsBackgroundImage()
        {
            var name = AmRows.Unique("Main");
            int ticketId = TicketJobsTests.NewTicket(name);
            int documentId;
            using (var connection = AmRows.Open())
                documentId = connection.ExecuteScalar<int>("insert into tDocument (sDocument, oDocument) values ('background.png', @image); select cast(SCOPE_IDENTITY() as int)", new { image = new byte[] { 137, 80, 78, 71 } });

            using (var web = new WebRequest())
            {
                var main = web.Controller<MainController>();
                var page = Assert.IsType<ViewResult>(main.Index());
                Assert.Contains(((MainPageModel)page.Model).Tickets, t => t.Id == ticketId && t.Name == name);
                Assert.Contains(name, web.Html(main, page));
                Assert.Equal(new byte[] { 137, 80, 78, 71 }, Assert.IsType<FileContentResult>(main.Background(documentId)).FileContents);
                Assert.IsType<HttpNotFoundResult>(main.Background(documentId + 100000));
            }
        }

        [Fact]
        public void HealthStatusAnswersNoContentWhileTheDatabaseAnswers()
        {
            using (var web = new WebRequest())
            {
                var result = web.Controller<HealthStatusController>().Index(CancellationToken.None).Result;
                Assert.Equal(204, Assert.IsType<HttpStatusCodeResult>(result).StatusCode);
            }
        }

        [Fact]
        public void PersonsAreSuggestedByAnAsyncActionThatMonosPipelineEndsOnAnotherThread()
        {
            using (var web = new WebRequest(queryString: "Type=suggestion&Query=Admin"))
            {
                web.Context.Request.RequestType = "POST";
                var controller = (System.Web.Mvc.Async.IAsyncController)web.Controller<PersonController>("SuggestPersonForApproval");
                var done = new ManualResetEventSlim();
                var execution = controller.BeginExecute(((Controller)controller).ControllerContext.RequestContext, _ => done.Set(), null);
                done.Wait();
                // Mono ends the request on the thread that completed the action, without HttpContext.Current.
                System.Threading.Tasks.Task.Run(() => controller.EndExecute(execution)).Wait();
                Assert.Contains("\"Name\":\"Administrator\"", web.Written);
            }
        }

        [Fact]
        public void MeasurementOfTheBrowserIsKeptForTheSignedInPerson()
        {
            // The fields that performance.js posts: the Mimerex-Performance-* headers of the measured answer as
            // Global.asax writes them (the start and the server's seconds in the request's culture), the data of its
            // JSON, the seconds the person waited and the host; a person's id sent along is not taken.
            var started = new DateTime(2001, 2, 3, 4, 5, 6);
            int type = (int)AppOperation.OperationType.Click_On_Ticket_Solve_Button;
            string fields = string.Join("&", "OperationType=" + type, "Started=" + Uri.EscapeDataString(started.ToString()),
                "ServerDuration=" + Uri.EscapeDataString(0.25f.ToString()), "ClientDuration=" + Uri.EscapeDataString(1.5f.ToString()),
                "Data[0].DataName=TicketId", "Data[0].IntDataValue=42", "Data[1].DataName=Device", "Data[1].TextDataValue=Desktop",
                "Domain=localhost", "UserPersonId=-7");
            using (var web = new WebRequest("admin", fields))
            {
                var controller = web.Controller<PerformanceController>("SaveMeasurement");
                controller.SaveMeasurement(PostedForm.Model<AppOperationRecord>(controller));
                Assert.Equal(204, web.Context.Response.StatusCode);
                var record = Performance.Instance.Data.Records.Last(r => r.Started == started);
                Assert.Equal((type, 0.25f, 1.5f, web.Person.Details.iPersonId, "localhost"), (record.OperationType, record.ServerDuration, record.ClientDuration, record.UserPersonId, record.Domain));
                Assert.Equal(new[] { ("TicketId", (int?)42, (string)null), ("Device", null, "Desktop") }, record.Data.Select(d => (d.DataName, d.IntDataValue, d.TextDataValue)));
            }
        }

        [Fact]
        public void HomeAndAdministrationOpenTheFirstScreenThePersonMayUse()
        {
            string Open<T>(string login, Func<T, ActionResult> action) where T : Controller
            {
                using (var web = new WebRequest(login))
                    return (string)Assert.IsType<RedirectToRouteResult>(action(web.Controller<T>())).RouteValues["controller"];
            }
            string plain, administrator;
            using (var connection = AmRows.Open())
            {
                plain = AmRows.Person(connection, "plainperson");
                administrator = AmRows.Administrator(connection);
            }

            Assert.Equal("Main", Open<HomeController>(plain, c => c.Index()));
            Assert.Equal("Tickets", Open<HomeController>(Sd.ServiceDesk.SolverLogin, c => c.Index()));
            Assert.Equal("Home", Open<AdministrationController>(plain, c => c.Index()));
            Assert.Equal("Users", Open<AdministrationController>(administrator, c => c.Index()));
        }
    }
}
