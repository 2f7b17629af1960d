using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Web;
using System.Web.Hosting;
using System.Web.Mvc;
using System.Web.Routing;
using Mimerex.API.Common.Model.CustomApps;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Controllers.Admin;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Controllers.Common;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Controllers.SD;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Commands;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Custom;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;
using Mimerex.Tests.AmJobs;
using Mimerex.Tests.Sd;
using Mimerex.Tests.Web;
using Xunit;

namespace Mimerex.Tests.AppJobs
{
    /// <summary>
    /// What the site asks of the custom applications' web service and of the asset web service, answered by
    /// their stand-ins (stubs/customapps, stubs/assetwebservice) at the addresses data.sql gives.
    /// </summary>
    public class WebServicesJobsTests
    {
        private static readonly string Stubs = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "stubs");

        /// <summary>A browser asking for HTML (without a worker request Mono's request has no Accept header).</summary>
        private class HtmlBrowser : SimpleWorkerRequest
        {
            public HtmlBrowser() : base("/", "/", "", "", TextWriter.Null) { }
            public override string GetKnownRequestHeader(int index) => index == HeaderAccept ? "text/html" : null;
        }

        /// <summary>Runs the job while a custom application is enabled.</summary>
        private static void WithApp(Action job)
        {
            int appId = ApplicationJobsTests.NewApp(AmRows.Unique("App"));
            using (var web = new WebRequest())
                web.Controller<ApplicationController>("AllowOrBlock").AllowOrBlock(appId, true);
            try { job(); }
            finally
            {
                using (var web = new WebRequest())
                    web.Controller<ApplicationController>("Delete").Delete(appId);
            }
        }

        [Fact]
        public void TicketCommandOfTheDetailRunsInTheCustomApplicationsService()
        {
            WithApp(() =>
            {
                int ticketId = TicketJobsTests.NewTicket("Custom command");
                RouteValueDictionary route;
                using (var web = new WebRequest())
                {
                    var commands = (CommandsWrapper)Assert.IsType<PartialViewResult>(
                        web.Controller<TicketController>("GetDetailCommands").GetDetailCommands(ticketId, "communication", false)).Model;
                    route = new RouteValueDictionary(commands.GeneralSection.Groups.SelectMany(g => g.Commands).Single(c => c.Text == "Check the ticket").RouteVariables);
                }
                using (var web = new WebRequest())
                {
                    typeof(HttpRequest).GetField("worker_request", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(web.Context.Request, new HtmlBrowser());
                    var result = web.Controller<CustomCommandsController>("CustomCommand").CustomCommand((Entity)route["entity"], (string)route["commandId"], (int)route["entityId"]);
                    var model = (CommandExecutedModel)Assert.IsType<ViewResult>(result).Model;
                    Assert.Equal(MessageType.Information, model.MessageType);
                    Assert.Equal("Check the ticket ran for ticket " + ticketId + " (person 1).", model.Message);
                }
            });
        }

        [Fact]
        public void EditedTicketIsNoticedToTheCustomApplicationsService()
        {
            WithApp(() =>
            {
                int ticketId = TicketJobsTests.NewTicket("Noticed");
                TicketJobsTests.Post<TicketEditModel>(ticketId, "Edit", c => c.Edit(ticketId), m =>
                {
                    m.ticketName = "Noticed change";
                    m.sImpact = m.sUrgency = m.sPriority = null;
                }, (c, m) => c.Edit(m));

                Assert.Contains("OnTicketChanged TicketId=" + ticketId + " PersonId=1 ", File.ReadAllText(Path.Combine(Stubs, "customapps", ".run", "server.log")));
            });
        }

        [Fact]
        public void InstallerOfTheNamedApplicationIsDownloaded()
        {
            using (var web = new WebRequest())
            {
                var file = Assert.IsType<FileContentResult>(web.Controller<PersonController>("GetApplication").GetApplication("Agent"));
                Assert.Equal(File.ReadAllBytes(Path.Combine(Stubs, "assetwebservice", "installers", "Agent.msi")), file.FileContents);
                var missing = Assert.Throws<HttpException>(() => web.Controller<PersonController>("GetApplication").GetApplication("Unknown"));
                Assert.Equal(string.Format(Localization.MsiInstallerNotFound, "Unknown"), missing.Message);
            }
        }
    }
}
