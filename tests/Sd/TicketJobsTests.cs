using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web;
using System.Web.Mvc;
using System.Web.Routing;
using Dapper;
using Microsoft.Data.SqlClient;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Controllers.Common;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Controllers.SD;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Commands;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Grid.Callbacks;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;
using Mimerex.ServiceDesk.ServiceDeskWebApp.ViewModels.SD.Ticket;
using Mimerex.Tests.Web;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Mimerex.Tests.Sd
{
    /// <summary>
    /// The jobs of a ticket's screens (Controllers/SD/TicketController*, ActController): each form is
    /// opened (GET), filled in and posted as the browser does, and the ticket is read back.
    /// </summary>
    public class TicketJobsTests
    {
        /// <summary>The new-ticket form of the section, filled in and posted.</summary>
        internal static int NewTicket(string name, int? sectionId = null)
        {
            using (var request = new WebRequest())
            {
                var form = (RecordTicketViewModel)((ViewResult)request.Controller<TicketController>("New")
                    .New(null, null, null, null, null, sectionId: sectionId ?? ServiceDesk.SectionId)).Model;
                form.sHdTicket = name;
                form.RequestDescription = "<p>" + name + "</p>";
                var controller = request.Controller<TicketController>("New");
                var result = controller.New(form);
                Assert.True(result is RedirectToRouteResult, WebRequest.Errors(controller));
                return (int)((RedirectToRouteResult)result).RouteValues["id"];
            }
        }

        /// <summary>Opens a form of the ticket (its page shows the ticket's name) and posts it back with the changes.</summary>
        internal static ActionResult Post<TModel>(int ticketId, string action, Func<TicketController, ActionResult> open, Action<TModel> fill, Func<TicketController, TModel, ActionResult> post, string login = "admin")
        {
            using (var request = new WebRequest(login))
            {
                var form = request.Controller<TicketController>(action);
                Assert.Contains(tHdTicket.Get(ticketId).sHdTicket, request.Html(form, open(form)));
            }
            using (var request = new WebRequest(login))
            {
                var model = (TModel)((ViewResult)open(request.Controller<TicketController>(action))).Model;
                fill(model);
                var controller = request.Controller<TicketController>(action);
                var result = post(controller, model);
                Assert.True(result is RedirectToRouteResult, WebRequest.Errors(controller));
                return result;
            }
        }

        /// <summary>
        /// The action a redirect names, on the given controller, called with the redirect's route values bound to its
        /// parameters as MVC's binder binds a request's (the action's filters are not run).
        /// </summary>
        internal static ActionResult Follow(Controller controller, RedirectToRouteResult redirect)
        {
            Assert.Equal(controller.GetType().Name, redirect.RouteValues["controller"] + "Controller");
            foreach (var value in redirect.RouteValues)
                controller.RouteData.Values[value.Key] = value.Value;
            return new Invoker().Call(controller.ControllerContext);
        }

        /// <summary>An address the site built (/controller[/action[/id]]?query), followed as the redirect to its route values.</summary>
        internal static ActionResult Follow(Controller controller, string address)
        {
            var uri = new Uri(new Uri("http://localhost"), address);
            var path = uri.AbsolutePath.Trim('/').Split('/');
            var values = new RouteValueDictionary { ["controller"] = path[0], ["action"] = path.Length > 1 ? path[1] : "Index" };
            if (path.Length > 2)
                values["id"] = path[2];
            var query = System.Web.HttpUtility.ParseQueryString(uri.Query);
            foreach (string key in query)
                values[key] = query[key];
            return Follow(controller, new RedirectToRouteResult(values));
        }

        /// <summary>As the site's (async) invoker describes controllers, so that the descriptor MVC caches for a type is the same.</summary>
        private sealed class Invoker : System.Web.Mvc.Async.AsyncControllerActionInvoker
        {
            public ActionResult Call(ControllerContext context)
            {
                var action = FindAction(context, GetControllerDescriptor(context), (string)context.RouteData.Values["action"]);
                return CreateActionResult(context, action, action.Execute(context, GetParameterValues(context, action)));
            }
        }

        /// <summary>
        /// The first of the page's commands (its sections' groups, their commands and menus) that names the action, followed as the
        /// layout links it: the action called with the command's route values bound to its parameters.
        /// </summary>
        internal static ActionResult Follow(Controller controller, CommandsWrapper commands, string action)
        {
            var command = new[] { commands.GeneralSection, commands.SecondSection, commands.ThirdSection, commands.OthersSection }.SelectMany(s => s.Groups)
                .SelectMany(g => new Command[] { g }.Concat(g.Commands)).SelectMany(c => (c as RollableCommand)?.Commands ?? new List<Command> { c }).First(c => c.Action == action);
            return Follow(controller, new RedirectToRouteResult(new RouteValueDictionary(command.RouteVariables) { ["controller"] = command.Controller, ["action"] = action }));
        }

        /// <summary>A service of the catalog under which the administrator may ask (the SLA of ServiceDesk, his default there).</summary>
        private static int CatalogService(string name)
        {
            using (var c = new SqlConnection(TestDb.ConnectionString))
            {
                int sectionId = c.ExecuteScalar<int>(@"INSERT INTO tHdSection (sHdSection, TicketTypeId, sHdSectionMessageTagPrefix, sHdSectionMessageTagSuffix, ShowInServiceCatalog)
VALUES (@name, @ProcessId, '[#', ']', 1); SELECT CAST(SCOPE_IDENTITY() AS INT)", new { name, ServiceDesk.ProcessId });
                c.Execute("INSERT INTO tSlaRights (liSlaRightsSlaId, liSlaRightsPersonId, liHdSectionId, bSlaRightsDefault) VALUES (@SlaId, @AdminId, @sectionId, 1)",
                    new { ServiceDesk.SlaId, ServiceDesk.AdminId, sectionId });
                return sectionId;
            }
        }

        [Fact]
        public void NewTicketFormCreatesTheTicketInTheSectionsFirstState()
        {
            using (var request = new WebRequest())
            {
                var form = request.Controller<TicketController>("New");
                // The operator's form shows the service (its picker).
                Assert.Contains("name=\"liHdTicketHdSectionId\" type=\"text\" value=\"" + ServiceDesk.SectionId + "\"", request.Html(form, form.New(null, null, null, null, null, sectionId: ServiceDesk.SectionId)));
            }
            int ticketId = NewTicket("Printer broken");

            var ticket = tHdTicket.Get(ticketId);
            Assert.Equal("Printer broken", ticket.sHdTicket);
            Assert.Equal(ServiceDesk.SectionId, ticket.liHdTicketHdSectionId);
            Assert.Equal(ServiceDesk.SlaId, ticket.liHdTicketSlaId);
            Assert.Equal(ServiceDesk.NewStateId, ticket.TicketStateId);
            Assert.Equal(ServiceDesk.AdminId, ticket.liHdTicketUserPersonId);
        }

        /// <summary>The new-ticket form of the section as the administrator opens it.</summary>
        private static RecordTicketViewModel NewTicketForm(WebRequest request, int sectionId)
        {
            return (RecordTicketViewModel)((ViewResult)request.Controller<TicketController>("New").New(null, null, null, null, null, sectionId: sectionId)).Model;
        }

        /// <summary>A JSON answer's member, as the page's script reads it.</summary>
        private static object Member(ActionResult answer, string name)
        {
            var data = ((JsonResult)answer).Data;
            return data?.GetType().GetProperty(name)?.GetValue(data);
        }

        [Fact]
        public void NewTicketsRequesterChangedGetsHisDefaultSlaAndContactsAndPosts()
        {
            int personId, slaId;
            string login = "requester" + Guid.NewGuid().ToString("N").Substring(0, 8);
            using (var c = new SqlConnection(TestDb.ConnectionString))
            {
                personId = c.ExecuteScalar<int>("INSERT INTO tPerson (sPerson, sPersonLogin, sPersonEmail) VALUES ('Anna Gold', @login, 'anna@example.test'); SELECT CAST(SCOPE_IDENTITY() AS INT)", new { login });
                slaId = c.ExecuteScalar<int>("INSERT INTO tSla (sSla, nSlaDeadlineHours, nSlaReactionHours) VALUES ('Gold', 8, 1); SELECT CAST(SCOPE_IDENTITY() AS INT)");
                c.Execute("INSERT INTO tSlaRights (liSlaRightsSlaId, liSlaRightsPersonId, liHdSectionId, bSlaRightsDefault) VALUES (@slaId, @personId, @SectionId, 1)", new { slaId, personId, ServiceDesk.SectionId });
            }
            RecordTicketViewModel form;
            using (var request = new WebRequest())
            {
                var page = request.Controller<TicketController>("New");
                var opened = (ViewResult)page.New(null, null, null, null, null, sectionId: ServiceDesk.SectionId);
                Assert.Contains("<div class=\"ticket-columns\">", request.Html(page, opened));
                form = (RecordTicketViewModel)opened.Model;
            }
            form.sHdTicket = "Gold request";
            form.RequestDescription = "<p>For Anna.</p>";
            form.StartingActKind = int.Parse(form.AvailableActKinds.First().Value);
            // The requester changed: the administrator's SLA stays in the hidden field, which the post refuses.
            form.liHdTicketUserPersonId = personId;
            using (var request = new WebRequest())
            {
                var refused = request.Controller<TicketController>("New");
                refused.New(form);
                Assert.True(refused.ModelState.ContainsKey("liHdTicketSlaId"), WebRequest.Errors(refused));
            }
            // The form's reactions to the requester, as tickets.js asks them: his default SLA, his contacts.
            using (var request = new WebRequest())
            {
                var sla = request.Controller<Mimerex.ServiceDesk.ServiceDeskWebApp.Controllers.Admin.SlaController>("GetDefaultSla");
                form.liHdTicketSlaId = (int)Member(sla.GetDefaultSla(personId, ServiceDesk.SectionId, form.liHdTicketSlaId), "Id");
                var contacts = (UserContactsModel)((JsonResult)request.Controller<Mimerex.ServiceDesk.ServiceDeskWebApp.Controllers.Common.PersonController>("GetPersonContacts").GetPersonContacts(personId)).Data;
                form.RequesterContacts.sPerson = contacts.sPerson;
                form.RequesterContacts.sPersonEmail = contacts.sPersonEmail;
            }
            using (var request = new WebRequest())
            {
                var controller = request.Controller<TicketController>("New");
                var result = controller.New(form);
                Assert.True(result is RedirectToRouteResult, WebRequest.Errors(controller));
                var ticket = tHdTicket.Get((int)((RedirectToRouteResult)result).RouteValues["id"]);
                Assert.Equal(slaId, ticket.liHdTicketSlaId);
                Assert.Equal(personId, ticket.liHdTicketUserPersonId);
                Assert.Equal("anna@example.test", ticket.sHdTicketUserEmail);
            }
        }

        [Fact]
        public void TemplateChosenOnTheNewTicketFormFillsItsNameDescriptionAndSolver()
        {
            int templateId;
            using (var c = new SqlConnection(TestDb.ConnectionString))
            {
                templateId = c.ExecuteScalar<int>("INSERT INTO TicketTemplate (Name, HdSectionId, SolverId) VALUES ('New starter', @SectionId, @SolverId); SELECT CAST(SCOPE_IDENTITY() AS INT)",
                    new { ServiceDesk.SectionId, ServiceDesk.SolverId });
                int descriptionId = c.ExecuteScalar<int?>("SELECT iColumnId FROM tColumn WHERE sTable = 'tHdTicket' AND sColumn = 'mHdTicketNotice'")
                    ?? c.ExecuteScalar<int>("INSERT INTO tColumn (sTable, sColumn, sTitle, Type) VALUES ('tHdTicket', 'mHdTicketNotice', 'Notes', 'nvarchar'); SELECT CAST(SCOPE_IDENTITY() AS INT)");
                c.Execute(@"INSERT INTO TicketTemplateColumnValue (TicketTemplateId, ColumnId, DefaultValue) VALUES
(@templateId, (SELECT iColumnId FROM tColumn WHERE sTable = 'tHdTicket' AND sColumn = 'sHdTicket'), 'Accounts for a new starter'),
(@templateId, @descriptionId, '<p>Mail, phone and a laptop.</p>')", new { templateId, descriptionId });
            }
            using (var request = new WebRequest())
            {
                var form = NewTicketForm(request, ServiceDesk.SectionId);
                // OK of Use template, as tickets.js's useTicketTemplate asks: the template's columns (a JSON string of
                // 'table.column' values) into the form's fields, the signature after its text, its solver to assign.
                var columns = Newtonsoft.Json.JsonConvert.DeserializeObject<Dictionary<string, string>>((string)((JsonResult)request.Controller<TicketController>("GetTicketTemplateColumns")
                    .GetTicketTemplateColumns(templateId, form.Attachments.UniqueUploadId.ToString())).Data);
                form.sHdTicket = columns["tHdTicket.sHdTicket"];
                form.RequestDescription = columns["tHdTicket.mHdTicketNotice"] + Newtonsoft.Json.JsonConvert.DeserializeObject<string>((string)((JsonResult)request.Controller<TicketController>("GetTicketDescriptionWithSignature")
                    .GetTicketDescriptionWithSignature(form.UniqueUploadId.ToString())).Data);
                var solver = request.Controller<TicketController>("GetTicketTemplateSolverAndSolverGroup").GetTicketTemplateSolverAndSolverGroup(templateId);
                form.SolverPersonId = (int?)Member(solver, "solverId");
                form.Assign = true;
                var controller = request.Controller<TicketController>("New");
                var result = controller.New(form);
                Assert.True(result is RedirectToRouteResult, WebRequest.Errors(controller));
                int ticketId = (int)((RedirectToRouteResult)result).RouteValues["id"];
                var ticket = tHdTicket.Get(ticketId);
                Assert.Equal("Accounts for a new starter", ticket.sHdTicket);
                Assert.Equal(ServiceDesk.SolverId, ticket.liHdTicketSolverPersonId);
                Assert.Contains("Mail, phone and a laptop.", tHdTicket.GetStartingAct(ticketId).ActHtml);
            }
        }

        [Fact]
        public void TemplateOpenedAsANewTicketGivesItsPriority()
        {
            int templateId, priorityId;
            using (var c = new SqlConnection(TestDb.ConnectionString))
            {
                priorityId = c.ExecuteScalar<int>(@"SELECT V.iColumnValueId FROM tColumnValue V JOIN tColumn C ON C.iColumnId = V.liColumnId
WHERE C.sTable = 'tHdTicket' AND C.sColumn = 'Priority' AND V.nOrder = 2");
                templateId = c.ExecuteScalar<int>("INSERT INTO TicketTemplate (Name, HdSectionId) VALUES ('Outage', @SectionId); SELECT CAST(SCOPE_IDENTITY() AS INT)", new { ServiceDesk.SectionId });
                c.Execute(@"INSERT INTO TicketTemplateColumnValue (TicketTemplateId, ColumnId, DefaultValue)
VALUES (@templateId, (SELECT iColumnId FROM tColumn WHERE sTable = 'tHdTicket' AND sColumn = 'Priority'), @priority)", new { templateId, priority = priorityId.ToString() });
            }
            using (var request = new WebRequest())
            {
                var form = (RecordTicketViewModel)((ViewResult)request.Controller<TicketController>("New").New(null, null, null, null, templateId)).Model;
                Assert.Equal(priorityId, form.Priority);
            }
        }

        [Fact]
        public void PriorityAndSlaFollowImpactAndUrgencyOnTheNewTicketForm()
        {
            int sectionId, goldId, slowId;
            using (var c = new SqlConnection(TestDb.ConnectionString))
            {
                // A service whose form shows impact, urgency and priority, with two SLAs of the administrator: the faster
                // for the higher priority.
                sectionId = c.ExecuteScalar<int>(@"INSERT INTO tHdSection (sHdSection, TicketTypeId, sHdSectionMessageTagPrefix, sHdSectionMessageTagSuffix)
VALUES ('Urgent matters', @ProcessId, '[#', ']'); SELECT CAST(SCOPE_IDENTITY() AS INT)", new { ServiceDesk.ProcessId });
                c.Execute("INSERT INTO tHdSectionRights (liHdSectionRightsHdSectionId, liHdSectionRightsPersonId, bHdSectionRightsSolver, bHdSectionRightsOperator, bHdSectionRightsManager) VALUES (@sectionId, @AdminId, 1, 1, 1)",
                    new { sectionId, ServiceDesk.AdminId });
                c.Execute(@"INSERT INTO NewTicketFormColumn (SectionId, ColumnId, ""order"") SELECT @sectionId, iColumnId, 10 FROM tColumn WHERE sTable = 'tHdTicket' AND sColumn IN ('Impact', 'Urgency', 'Priority')", new { sectionId });
                goldId = c.ExecuteScalar<int>("INSERT INTO tSla (sSla, nSlaDeadlineHours, nSlaReactionHours) VALUES ('Two hours', 2, 1); SELECT CAST(SCOPE_IDENTITY() AS INT)");
                slowId = c.ExecuteScalar<int>("INSERT INTO tSla (sSla, nSlaDeadlineHours, nSlaReactionHours) VALUES ('Two days', 48, 8); SELECT CAST(SCOPE_IDENTITY() AS INT)");
                c.Execute("INSERT INTO tSlaRights (liSlaRightsSlaId, liSlaRightsPersonId, liHdSectionId, bSlaRightsDefault) VALUES (@goldId, @AdminId, @sectionId, 0), (@slowId, @AdminId, @sectionId, 1)",
                    new { goldId, slowId, ServiceDesk.AdminId, sectionId });
            }
            tPerson.ClearUserRightsCache(ServiceDesk.AdminId);
            Func<string, int, int> value = (column, order) => { using (var c = new SqlConnection(TestDb.ConnectionString)) return c.QuerySingle<int>(
                "SELECT iColumnValueId FROM tColumnValue V JOIN tColumn C ON C.iColumnId = V.liColumnId WHERE C.sTable = 'tHdTicket' AND C.sColumn = @column AND V.nOrder = @order", new { column, order }); };
            int high = value("Impact", 1), low = value("Urgency", 3), urgent = value("Urgency", 1);
            RecordTicketViewModel form;
            using (var request = new WebRequest())
            {
                var page = request.Controller<TicketController>("New");
                var opened = (ViewResult)page.New(null, null, null, null, null, sectionId: sectionId);
                Assert.Contains("name=\"Urgency\"", request.Html(page, opened));
                form = (RecordTicketViewModel)opened.Model;
            }
            Assert.Equal(slowId, form.liHdTicketSlaId);
            // Impact high and urgency low, as tickets.js asks: the priority of order 1 + 3 - 1 (medium); the SLA stays the
            // slower one (priority 3 of two SLAs). Urgency high then: priority 1, the two-hour SLA.
            using (var request = new WebRequest())
            {
                Assert.Equal(value("Priority", 3), (int)((JsonResult)request.Controller<TicketController>("PriorityCalculator").PriorityCalculator(high, low, sectionId)).Data);
                var sla = request.Controller<Mimerex.ServiceDesk.ServiceDeskWebApp.Controllers.Admin.SlaController>("SlaCalculator");
                Assert.Equal(slowId, (int)Member(sla.SlaCalculator(ServiceDesk.AdminId, sectionId, high, low), "Id"));
                form.Priority = (int)((JsonResult)request.Controller<TicketController>("PriorityCalculator").PriorityCalculator(high, urgent, sectionId)).Data;
                form.liHdTicketSlaId = (int)Member(sla.SlaCalculator(ServiceDesk.AdminId, sectionId, high, urgent), "Id");
            }
            form.Impact = high;
            form.Urgency = urgent;
            form.sHdTicket = "Server down";
            form.RequestDescription = "<p>Nobody can work.</p>";
            using (var request = new WebRequest())
            {
                var controller = request.Controller<TicketController>("New");
                var result = controller.New(form);
                Assert.True(result is RedirectToRouteResult, WebRequest.Errors(controller));
                var ticket = tHdTicket.Get((int)((RedirectToRouteResult)result).RouteValues["id"]);
                Assert.Equal(value("Priority", 1), ticket.Priority);
                Assert.Equal(goldId, ticket.liHdTicketSlaId);
            }
        }

        [Fact]
        public void CatalogFormCreatesTheTicketInItsServiceAndAsksForAName()
        {
            int sectionId = CatalogService("Catalog service");
            NewTicketFromCatalogViewModel form;
            using (var request = new WebRequest())
            {
                var controller = request.Controller<TicketController>("NewFromCatalog");
                var opened = (ViewResult)controller.NewFromCatalog(sectionId);
                Assert.Contains("name=\"liHdTicketHdSectionId\" type=\"hidden\" value=\"" + sectionId + "\"", request.Html(controller, opened));
                form = (NewTicketFromCatalogViewModel)opened.Model;
            }
            // The form posts its fields into a new model.
            Func<string, NewTicketFromCatalogViewModel> posted = name => new NewTicketFromCatalogViewModel { liHdTicketHdSectionId = form.liHdTicketHdSectionId,
                liHdTicketUserPersonId = form.liHdTicketUserPersonId, liHdTicketSlaId = form.liHdTicketSlaId, UniqueUploadId = form.UniqueUploadId,
                Attachments = form.Attachments, SharedPerson = form.SharedPerson, sHdTicket = name, RequestDescription = "<p>The chair is broken.</p>" };
            using (var request = new WebRequest())
            {
                var controller = request.Controller<TicketController>("NewFromCatalog");
                Assert.Contains(System.Web.HttpUtility.HtmlEncode(Localization.EnterRequestName), request.Html(controller, controller.NewFromCatalog(posted(""))));
            }
            using (var request = new WebRequest())
            {
                var controller = request.Controller<TicketController>("NewFromCatalog");
                var created = controller.NewFromCatalog(posted("Broken chair"));
                Assert.True(created is RedirectToRouteResult, WebRequest.Errors(controller));
                Assert.Equal(sectionId, tHdTicket.Get((int)((RedirectToRouteResult)created).RouteValues["id"]).liHdTicketHdSectionId);
            }
        }

        [Fact]
        public void CatalogsServiceOpensItsFormAndTheNewTicketsDetail()
        {
            int sectionId = CatalogService("Chairs");
            int ticketId;
            using (var request = new WebRequest())
            {
                var catalog = (RedirectToRouteResult)request.Controller<NewTicketController>("SectionCatalog").SectionCatalog(sectionId);
                var controller = request.Controller<TicketController>();
                var opened = Follow(controller, catalog);
                Assert.Contains("name=\"liHdTicketHdSectionId\" type=\"hidden\" value=\"" + sectionId + "\"", request.Html(controller, opened));
                var form = (NewTicketFromCatalogViewModel)((ViewResult)opened).Model;
                form.sHdTicket = "Wobbly chair";
                form.RequestDescription = "<p>It wobbles.</p>";
                ticketId = (int)((RedirectToRouteResult)request.Controller<TicketController>("NewFromCatalog").NewFromCatalog(form)).RouteValues["id"];
            }
            using (var request = new WebRequest())
            {
                var controller = request.Controller<TicketController>("GetDetailHeader");
                Assert.Contains("Wobbly chair", request.Html(controller, controller.GetDetailHeader(ticketId, "communication")));
            }
        }

        [Fact]
        public void ActsReplyCommandOpensTheMessageFormAnsweringTheAct()
        {
            int ticketId = NewTicket("Reply to the request");
            int actId;
            using (var c = new SqlConnection(TestDb.ConnectionString))
                actId = c.QueryFirst<int>("SELECT iActId FROM tAct WHERE liActHdTicketId = @ticketId", new { ticketId });
            using (var request = new WebRequest())
            {
                var page = (ViewResult)request.Controller<ActController>("Index").Index(actId, null, ticketId, null, null);
                var form = (ActNewModel)((ViewResult)Follow(request.Controller<ActController>(), (CommandsWrapper)page.ViewBag.Navigation, "New")).Model;
                Assert.Equal(actId, form.iActId);
                Assert.Equal(ActNewModel.SendingModes.ReplyToAll, form.SendingMode);
            }
        }

        [Fact]
        public void ActOfTheChosenKindIsWrittenToTheTicket()
        {
            int ticketId = NewTicket("Slow network");
            using (var request = new WebRequest())
            {
                var form = request.Controller<ActController>("New");
                Assert.Contains("Slow network", request.Html(form, form.New(ticketId, null, tActKind.ActKind.PhoneCall, ActNewModel.SendingModes.None, null, null)));
            }
            using (var request = new WebRequest())
            {
                var model = (ActNewModel)((ViewResult)request.Controller<ActController>("New")
                    .New(ticketId, null, tActKind.ActKind.PhoneCall, ActNewModel.SendingModes.None, null, null)).Model;
                model.Subject = "Called the user";
                model.Text = "The switch was restarted.";
                var controller = request.Controller<ActController>("New");
                Assert.True(controller.New(model) is RedirectToRouteResult, WebRequest.Errors(controller));
            }
            // The ticket's detail: its header names it, its communication tab shows the act's text.
            using (var request = new WebRequest())
            {
                var controller = request.Controller<TicketController>("GetDetailHeader");
                Assert.Contains("Slow network", request.Html(controller, controller.GetDetailHeader(ticketId, "communication")));
            }
            using (var request = new WebRequest())
            {
                var controller = request.Controller<TicketController>("GetDetailContent");
                Assert.Contains("The switch was restarted.", request.Html(controller, controller.GetDetailContent(ticketId, "communication", Mimerex.API.SD.Act.TicketLogMode.All)));
            }
            foreach (var tab in new[] { Tuple.Create("general", "Slow network"), Tuple.Create("workflow", "Worked") })
                using (var request = new WebRequest())
                {
                    var controller = request.Controller<TicketController>("GetDetailContent");
                    Assert.Contains(tab.Item2, request.Html(controller, controller.GetDetailContent(ticketId, tab.Item1)));
                }

            tAct act;
            using (var c = new SqlConnection(TestDb.ConnectionString))
                act = tAct.Get(c.QuerySingle<int>("SELECT iActId FROM tAct WHERE liActHdTicketId = @ticketId AND sAct = 'Called the user'", new { ticketId }));
            Assert.Equal((int)tActKind.ActKind.PhoneCall, act.liActKindId);
            Assert.Contains("The switch was restarted.", act.ActHtml);
        }

        [Fact]
        public void KnowledgeArticleInsertedIntoANoteBringsItsTextAndFiles()
        {
            int ticketId = NewTicket("Printer queue stuck");
            int articleId;
            using (var c = new SqlConnection(TestDb.ConnectionString))
            {
                articleId = c.ExecuteScalar<int>(@"INSERT INTO tArticle (sArticle, mArticle, HtmlArticle, Published, dArticleCreated)
VALUES ('Clearing the print queue', 'Restart the spooler.', '<p>Restart the spooler.</p>', 1, GETUTCDATE()); SELECT CAST(SCOPE_IDENTITY() AS INT)");
                c.Execute("INSERT INTO ArticleHdSection (ArticleId, SectionId) VALUES (@articleId, @SectionId)", new { articleId, ServiceDesk.SectionId });
                c.Execute("INSERT INTO tDocument (sDocument, sDocumentContentType, oDocument, liDocumentArticleId, EmbededImage) VALUES ('spooler.txt', 'text/plain', @content, @articleId, 0)",
                    new { content = System.Text.Encoding.UTF8.GetBytes("net stop spooler"), articleId });
            }
            ActNewModel model;
            using (var request = new WebRequest())
            {
                var form = request.Controller<ActController>("New");
                var opened = (ViewResult)form.New(ticketId, null, tActKind.ActKind.Note, ActNewModel.SendingModes.None, null, null);
                Assert.Contains("<dialog class=\"insert-article\"", request.Html(form, opened));
                model = (ActNewModel)opened.Model;
            }
            // The article chosen, as knowledge.js asks (an AJAX request): its text into the note, its file into the
            // note's attachments.
            using (var request = new WebRequest())
            {
                var headers = request.Context.Request.Headers;
                typeof(System.Collections.Specialized.NameObjectCollectionBase).GetProperty("IsReadOnly", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).SetValue(headers, false);
                headers.Add("X-Requested-With", "XMLHttpRequest");
                var article = (SelectedKnowledge)((JsonResult)request.Controller<Mimerex.ServiceDesk.ServiceDeskWebApp.Controllers.SD.KnowledgeBaseController>("SelectArticle")
                    .SelectArticle(articleId, model.UniqueUploadId.ToString(), model.IsHtml)).Data;
                model.Subject = article.sArticle;
                model.Text = (article.HtmlArticle ?? article.mArticle) + model.Text;
                var documents = request.Controller<Mimerex.ServiceDesk.ServiceDeskWebApp.Controllers.Common.DocumentController>("CopyFromKBArticle");
                Assert.False((bool)Member(documents.HasKBArticleProhibitedAttachment(model.Attachments.UniqueUploadId, articleId), "hasProhibited"));
                documents.CopyFromKBArticle(model.Attachments.UniqueUploadId, articleId, !model.IsHtml);
            }
            using (var request = new WebRequest())
            {
                var controller = request.Controller<ActController>("New");
                Assert.True(controller.New(model) is RedirectToRouteResult, WebRequest.Errors(controller));
            }
            tAct act;
            using (var c = new SqlConnection(TestDb.ConnectionString))
                act = tAct.Get(c.QuerySingle<int>("SELECT iActId FROM tAct WHERE liActHdTicketId = @ticketId AND sAct = 'Clearing the print queue'", new { ticketId }));
            Assert.Contains("Restart the spooler.", act.ActHtml);
            Assert.Equal(new[] { "spooler.txt" }, act.Attachments(false, false).Select(d => d.sDocument));
        }

        [Fact]
        public void NoteIsListedInTheCommunicationTab()
        {
            int ticketId = NewTicket("Toner low");
            using (var request = new WebRequest())
            {
                var model = (ActNewModel)((ViewResult)request.Controller<ActController>("New")
                    .New(ticketId, null, tActKind.ActKind.Note, ActNewModel.SendingModes.None, null, null)).Model;
                model.Subject = "Toner";
                model.Text = "Two cartridges are ordered.";
                var controller = request.Controller<ActController>("New");
                Assert.True(controller.New(model) is RedirectToRouteResult, WebRequest.Errors(controller));
            }
            using (var request = new WebRequest())
            {
                var controller = request.Controller<TicketController>("GetDetailContent");
                Assert.Contains("Two cartridges are ordered.", request.Html(controller, controller.GetDetailContent(ticketId, "communication", Mimerex.API.SD.Act.TicketLogMode.All)));
            }
        }

        [Fact]
        public void MessageIsWrittenToTheTicketAndMailed()
        {
            int ticketId = NewTicket("Scanner");
            string pickup = Path.Combine(Path.GetTempPath(), "jobsd-mail-" + Guid.NewGuid().ToString("N"));
            Rebex.Net.Smtp.PickupDirectory = pickup;
            ActNewModel model;
            using (var request = new WebRequest())
            {
                model = (ActNewModel)((ViewResult)request.Controller<ActController>("New")
                    .New(ticketId, null, tActKind.ActKind.Email, ActNewModel.SendingModes.SendMessage, null, null)).Model;
                model.RecipientsTo = "User <user@example.test>";
                model.Text = "Which scanner is it?";
                var controller = request.Controller<ActController>("SendMessage");
                controller.SendMessage(model);
                Assert.True(controller.ModelState.IsValid, WebRequest.Errors(controller));
            }

            var act = tAct.Get(model.iActId);
            Assert.Equal(ticketId, act.liActHdTicketId);
            Assert.Equal((int)tActKind.ActKind.Email, act.liActKindId);
            string mail = File.ReadAllText(Directory.GetFiles(pickup).Single());
            Assert.Contains("user@example.test", mail);
            Assert.Contains(model.Subject, mail);
            Directory.Delete(pickup, true);
        }

        [Fact]
        public void StateChangeMovesTheTicketToTheChosenState()
        {
            int ticketId = NewTicket("No sound");

            Post<ChangeTicketStateModel>(ticketId, "ChangeTicketState", c => c.ChangeTicketState(ticketId, ServiceDesk.WorkedStateId), m => { }, (c, m) => c.ChangeTicketState(m));

            Assert.Equal(ServiceDesk.WorkedStateId, tHdTicket.Get(ticketId).TicketStateId);
        }

        [Fact]
        public void CommunicationTabListsTheStateChange()
        {
            int ticketId = NewTicket("No picture");
            Post<ChangeTicketStateModel>(ticketId, "ChangeTicketState", c => c.ChangeTicketState(ticketId, ServiceDesk.WorkedStateId), m => { }, (c, m) => c.ChangeTicketState(m));

            using (var request = new WebRequest())
            {
                var controller = request.Controller<TicketController>("GetDetailContent");
                string html = request.Html(controller, controller.GetDetailContent(ticketId, "communication", Mimerex.API.SD.Act.TicketLogMode.All));
                // The state change's act has no subject: its link is named by the log.
                Assert.Contains(">" + Localization.Event + "</a>", html);
            }
        }

        [Fact]
        public void AssignGivesTheTicketToTheChosenSolver()
        {
            int ticketId = NewTicket("New monitor");

            var assigned = (RedirectToRouteResult)Post<TicketAssignModel>(ticketId, "Assign", c => c.Assign(ticketId), m =>
            {
                m.SolverAssignMode = (int)TicketAssignModel.SolverModeId.Solver;
                m.NewSolverId = ServiceDesk.SolverId;
                m.Message = "Please bring a monitor.";
            }, (c, m) => c.Assign(m));

            Assert.Equal(ServiceDesk.SolverId, tHdTicket.Get(ticketId).liHdTicketSolverPersonId);
            // A solver of the service goes on to the ticket.
            using (var request = new WebRequest())
            {
                var detail = request.Controller<TicketController>("Index");
                Assert.Contains("New monitor", request.Html(detail, Follow(detail, assigned)));
            }
        }

        /// <summary>
        /// A new ticket in a service of a process of its own, whose state Assigned (behaviour AssignedTo) mails the
        /// requester a comment asked for by the state change form (its template names one): moving there opens that form.
        /// </summary>
        internal static (int ticketId, int stateId) TicketBeforeStateWithForm(string name)
        {
            int sectionId, stateId;
            using (var c = new SqlConnection(TestDb.ConnectionString))
            {
                int processId = c.ExecuteScalar<int>("INSERT INTO TicketType (TicketType) VALUES ('Request'); SELECT CAST(SCOPE_IDENTITY() AS INT)");
                c.Execute("INSERT INTO TicketState (TicketState, TicketTypeId, TicketStateBehaviorId, TransitToAllStates, [Order]) VALUES ('New', @processId, 1, 1, 1)", new { processId });
                stateId = c.ExecuteScalar<int>(@"INSERT INTO TicketState (TicketState, TicketTypeId, TicketStateBehaviorId, TransitToAllStates, [Order], SendNotificationForRequester, CustomNotificationForRequesterTemplate)
VALUES ('Assigned', @processId, 2, 1, 2, 1, '[$CommentForRequester$]'); SELECT CAST(SCOPE_IDENTITY() AS INT)", new { processId });
                sectionId = c.ExecuteScalar<int>("INSERT INTO tHdSection (sHdSection, TicketTypeId, sHdSectionMessageTagPrefix, sHdSectionMessageTagSuffix) VALUES (@name, @processId, '[#', ']'); SELECT CAST(SCOPE_IDENTITY() AS INT)",
                    new { name, processId });
                c.Execute(@"INSERT INTO tHdSectionRights (liHdSectionRightsHdSectionId, liHdSectionRightsPersonId, bHdSectionRightsSolver, bHdSectionRightsOperator, bHdSectionRightsManager)
VALUES (@sectionId, @AdminId, 1, 1, 1), (@sectionId, @SolverId, 1, 0, 0)", new { sectionId, ServiceDesk.AdminId, ServiceDesk.SolverId });
                c.Execute("INSERT INTO tSlaRights (liSlaRightsSlaId, liSlaRightsPersonId, liHdSectionId, bSlaRightsDefault) VALUES (@SlaId, @AdminId, @sectionId, 1), (@SlaId, @SolverId, @sectionId, 1)",
                    new { ServiceDesk.SlaId, ServiceDesk.AdminId, ServiceDesk.SolverId, sectionId });
            }
            tPerson.ClearUserRightsCache(ServiceDesk.AdminId);
            return (NewTicket(name, sectionId), stateId);
        }

        /// <summary>The state change form that a redirect opens, as the site renders it.</summary>
        private static string StateChangeForm(RedirectToRouteResult redirect)
        {
            using (var request = new WebRequest())
            {
                var form = request.Controller<TicketController>("ChangeTicketState");
                return request.Html(form, Follow(form, redirect));
            }
        }

        [Fact]
        public void AssignToAStateWithItsFormOpensThatForm()
        {
            var (ticketId, stateId) = TicketBeforeStateWithForm("Docking station");

            var assigned = (RedirectToRouteResult)Post<TicketAssignModel>(ticketId, "Assign", c => c.Assign(ticketId), m =>
            {
                m.SolverAssignMode = (int)TicketAssignModel.SolverModeId.Solver;
                m.NewSolverId = ServiceDesk.SolverId;
                m.TicketStateId = stateId;
            }, (c, m) => c.Assign(m));

            Assert.Contains("Docking station", StateChangeForm(assigned));
        }

        [Fact]
        public void TakingATicketWhoseAssignedStateHasAFormOpensThatForm()
        {
            var (ticketId, _) = TicketBeforeStateWithForm("Headset");
            RedirectToRouteResult taken;
            using (var request = new WebRequest())
                taken = (RedirectToRouteResult)request.Controller<TicketController>("TakeThis").TakeThis(ticketId, ServiceDesk.AdminId, noAjax: true);

            Assert.Contains("Headset", StateChangeForm(taken));
        }

        [Fact]
        public void MessageMovingTheTicketToAStateWithItsFormOpensThatForm()
        {
            var (ticketId, stateId) = TicketBeforeStateWithForm("Webcam");
            Rebex.Net.Smtp.PickupDirectory = Path.Combine(Path.GetTempPath(), "jobsd-mail-" + Guid.NewGuid().ToString("N"));
            ActionResult sent;
            using (var request = new WebRequest())
            {
                var model = (ActNewModel)((ViewResult)request.Controller<ActController>("New")
                    .New(ticketId, null, tActKind.ActKind.Email, ActNewModel.SendingModes.SendMessage, null, null)).Model;
                model.RecipientsTo = "User <user@example.test>";
                model.Text = "Which webcam is it?";
                model.SelectedStateId = stateId;
                var controller = request.Controller<ActController>("SendMessage");
                sent = controller.SendMessage(model);
                Assert.True(sent is RedirectToRouteResult, WebRequest.Errors(controller));
            }
            if (Directory.Exists(Rebex.Net.Smtp.PickupDirectory))
                Directory.Delete(Rebex.Net.Smtp.PickupDirectory, true);

            Assert.Contains("Webcam", StateChangeForm((RedirectToRouteResult)sent));
        }

        [Fact]
        public void DeadlineIsChanged()
        {
            int ticketId = NewTicket("Backup failed");
            var deadline = new DateTime(2031, 5, 6, 7, 8, 0, DateTimeKind.Utc);

            Post<TicketDeadlineModel>(ticketId, "Deadline", c => c.Deadline(ticketId), m =>
            {
                m.Deadline = new CustomDateTimeModel(deadline);
                m.Message = "Moved.";
            }, (c, m) => c.Deadline(m));

            Assert.Equal(deadline, tHdTicket.Get(ticketId).dHdTicketDeadline);
        }

        [Fact]
        public void ResolvedTicketIsReopened()
        {
            int ticketId = NewTicket("Password reset");

            Post<TicketResolveModel>(ticketId, "Resolve", c => c.Resolve(ticketId), m => m.Message = "Done.", (c, m) => c.Resolve(m));
            var resolved = tHdTicket.Get(ticketId);
            Assert.Equal(ServiceDesk.ResolvedStateId, resolved.TicketStateId);
            Assert.NotNull(resolved.dHdTicketResolved);

            Post<TicketReopenModel>(ticketId, "Reopen", c => c.Reopen(ticketId), m => m.Message = "It came back.", (c, m) => c.Reopen(m));
            var reopened = tHdTicket.Get(ticketId);
            Assert.NotEqual(ServiceDesk.ResolvedStateId, reopened.TicketStateId);
            Assert.Null(reopened.dHdTicketResolved);
        }

        [Fact]
        public void EditChangesTheTicketsFields()
        {
            int ticketId = NewTicket("Mouse");
            string priority = null;

            Post<TicketEditModel>(ticketId, "Edit", c => c.Edit(ticketId), m =>
            {
                m.ticketName = "Wireless mouse";
                m.mHdTicketNotice = "Left-handed.";
                // The ticket has no impact and urgency yet: the browser posts each list's first value (and the priority's first is chosen).
                m.sImpact = m.impactList.First().Value;
                m.sUrgency = m.urgencyList.First().Value;
                m.sPriority = priority = m.priorityList.First().Value;
            }, (c, m) => c.Edit(m));

            var ticket = tHdTicket.Get(ticketId);
            Assert.Equal(priority, ticket.Priority.ToString());
            Assert.Equal("Wireless mouse", ticket.sHdTicket);
            Assert.Equal("Left-handed.", ticket.mHdTicketNotice);
        }

        [Fact]
        public void EditOfAnInternalTargetWhoseDeadlinePassedRaisesItsAlert()
        {
            int ticketId = NewTicket("Backup tape");

            Post<TicketEditModel>(ticketId, "Edit", c => c.Edit(ticketId), m =>
                m.InternalTarget = new InternalTarget("Call the vendor", DateTime.UtcNow.AddHours(-1)), (c, m) => c.Edit(m));

            using (var c = new SqlConnection(TestDb.ConnectionString))
                Assert.Equal(1, c.ExecuteScalar<int>("SELECT COUNT(*) FROM TicketAlert WHERE TicketId = @ticketId AND TicketAlertTypeId = @type",
                    new { ticketId, type = (int)TicketAlertType.AlertTypeEnum.InternalDeadline }));
        }

        [Fact]
        public void EditFormPostedRefusesAnEmptyNameAndSavesTheNameAndACustomValue()
        {
            int ticketId = NewTicket("Monitor");
            var column = new CustomItemEditModel { sTable = "tHdTicketCust", sColumn = "Room" + Guid.NewGuid().ToString("N").Substring(0, 8), sTitle = "Room", DbTypeName = "nvarchar", Length = 20 };
            using (new WebRequest())
                column.CreateOrUpdate();
            using (var c = new SqlConnection(TestDb.ConnectionString))
                c.Execute("INSERT INTO TicketTypeColumn (TicketTypeId, ColumnId) VALUES (@ProcessId, @iColumnId)", new { ServiceDesk.ProcessId, column.iColumnId });
            string Form()
            {
                using (var request = new WebRequest())
                {
                    var page = request.Controller<TicketController>("Edit");
                    return request.Html(page, page.Edit(ticketId));
                }
            }
            ActionResult Post(string form, string name, out string html)
            {
                using (var request = new WebRequest("admin", PostedForm.Fields(form, "/Ticket/Edit", new Dictionary<string, string> { ["ticketName"] = name, ["customCols." + column.sColumn + ".Value"] = "B-204" })))
                {
                    var controller = request.Controller<TicketController>("Edit");
                    var result = controller.Edit(PostedForm.Model<TicketEditModel>(controller));
                    html = result is ViewResult ? request.Html(controller, result) : null;
                    return result;
                }
            }

            Post(Form(), "", out string refused);
            Assert.Contains(Localization.FillInThisField, refused);
            Assert.IsType<RedirectToRouteResult>(Post(refused, "Flickering monitor", out _));
            string shown = Form();
            Assert.Contains("value=\"Flickering monitor\"", shown);
            Assert.Contains("value=\"B-204\"", shown);
        }

        [Fact]
        public void TemplatePickerOfTheNewTicketFormListsTheServicesTemplates()
        {
            string[] names = { "Toner " + Guid.NewGuid().ToString("N").Substring(0, 8), "Paper " + Guid.NewGuid().ToString("N").Substring(0, 8), "Staples " + Guid.NewGuid().ToString("N").Substring(0, 8) };
            using (var c = new SqlConnection(TestDb.ConnectionString))
                foreach (string name in names)
                    c.Execute("INSERT INTO TicketTemplate (Name, HdSectionId) VALUES (@name, @SectionId)", new { name, ServiceDesk.SectionId });
            using (var request = new WebRequest())
            {
                var controller = request.Controller<TicketController>("UseTicketTemplate");
                string html = request.Html(controller, controller.UseTicketTemplate(null, null, null));
                Assert.All(names, name => Assert.Contains(name, html));
            }
        }

        [Fact]
        public void MoveToServicePutsTheTicketIntoTheOtherSection()
        {
            int ticketId = NewTicket("Broken keyboard");

            Post<MoveToService>(ticketId, "MoveToService", c => c.MoveToService(ticketId, ServiceDesk.OtherSectionId), m => m.Message = "Hardware.", (c, m) => c.MoveToService(m));

            Assert.Equal(ServiceDesk.OtherSectionId, tHdTicket.Get(ticketId).liHdTicketHdSectionId);
        }

        [Fact]
        public void MoveToServiceShowsTheTargetsRequiredColumnBeforeThePostAndStoresIt()
        {
            int sectionId, high;
            using (var c = new SqlConnection(TestDb.ConnectionString))
            {
                // Another process whose new state requires the impact, and a service of it.
                int processId = c.ExecuteScalar<int>("INSERT INTO TicketType (TicketType) VALUES ('Change'); SELECT CAST(SCOPE_IDENTITY() AS INT)");
                int newStateId = c.ExecuteScalar<int>("INSERT INTO TicketState (TicketState, TicketTypeId, TicketStateBehaviorId, TransitToAllStates, [Order]) VALUES ('New', @processId, 1, 1, 1); SELECT CAST(SCOPE_IDENTITY() AS INT)", new { processId });
                c.Execute("INSERT INTO TicketState (TicketState, TicketTypeId, TicketStateBehaviorId, TransitToAllStates, [Order]) VALUES ('Resolved', @processId, 3, 1, 3)", new { processId });
                c.Execute("INSERT INTO TicketStateRequiredColumn (TicketStateId, ColumnId) SELECT @newStateId, iColumnId FROM tColumn WHERE sTable = 'tHdTicket' AND sColumn = 'Impact'", new { newStateId });
                sectionId = c.ExecuteScalar<int>(@"INSERT INTO tHdSection (sHdSection, TicketTypeId, sHdSectionMessageTagPrefix, sHdSectionMessageTagSuffix)
VALUES ('Changes', @processId, '[#', ']'); SELECT CAST(SCOPE_IDENTITY() AS INT)", new { processId });
                c.Execute("INSERT INTO tHdSectionRights (liHdSectionRightsHdSectionId, liHdSectionRightsPersonId, bHdSectionRightsSolver, bHdSectionRightsOperator, bHdSectionRightsManager) VALUES (@sectionId, @AdminId, 1, 1, 1)",
                    new { sectionId, ServiceDesk.AdminId });
                c.Execute("INSERT INTO tSlaRights (liSlaRightsSlaId, liSlaRightsPersonId, liHdSectionId, bSlaRightsDefault) VALUES (@SlaId, @AdminId, @sectionId, 1)", new { ServiceDesk.SlaId, ServiceDesk.AdminId, sectionId });
                high = c.QuerySingle<int>("SELECT iColumnValueId FROM tColumnValue V JOIN tColumn C ON C.iColumnId = V.liColumnId WHERE C.sTable = 'tHdTicket' AND C.sColumn = 'Impact' AND V.nOrder = 1");
            }
            tPerson.ClearUserRightsCache(ServiceDesk.AdminId);
            int ticketId = NewTicket("New firewall rule");
            // The move's required fields, as tickets.js asks for them when the service is chosen: none where the move
            // requires none (the post neither checks nor saves them), the target's impact where it does.
            Func<string> requiredFields = () =>
            {
                using (var request = new WebRequest())
                {
                    var controller = request.Controller<TicketController>("MoveToServiceRequiredFields");
                    return request.Html(controller, controller.MoveToServiceRequiredFields(ticketId, sectionId));
                }
            };
            Assert.DoesNotContain("name=\"sImpact\"", requiredFields());
            API.Common.DbProperty.ServiceDesk_MoveToService_RequireMandatoryFields = true;
            try
            {
                using (var request = new WebRequest())
                {
                    var form = request.Controller<TicketController>("MoveToService");
                    string html = request.Html(form, form.MoveToService(ticketId, null));
                    Assert.Contains("<div class=\"required-columns\">", html);
                    Assert.DoesNotContain("name=\"sImpact\"", html);
                }
                Assert.Contains("name=\"sImpact\"", requiredFields());
                Post<MoveToService>(ticketId, "MoveToService", c => c.MoveToService(ticketId, null), m =>
                {
                    m.liHdSectionId = sectionId;
                    m.sImpact = high.ToString();
                }, (c, m) => c.MoveToService(m));
            }
            finally
            {
                API.Common.DbProperty.ServiceDesk_MoveToService_RequireMandatoryFields = false;
            }
            var ticket = tHdTicket.Get(ticketId);
            Assert.Equal(sectionId, ticket.liHdTicketHdSectionId);
            Assert.Equal(high, ticket.Impact);
        }

        [Fact]
        public void SolverTakesTheTicket()
        {
            int ticketId = NewTicket("Keyboard");
            using (var request = new WebRequest(ServiceDesk.SolverLogin))
                Assert.IsType<JsonResult>(request.Controller<TicketController>("TakeThis").TakeThis(ticketId, ServiceDesk.SolverId));

            Assert.Equal(ServiceDesk.SolverId, tHdTicket.Get(ticketId).liHdTicketSolverPersonId);
        }

        [Fact]
        public void PersonWithoutRightsInTheTicketsServiceDoesNotTakeIt()
        {
            int ticketId = NewTicket("Scanner"), personId;
            string login = "outsider" + ticketId;
            using (var c = new SqlConnection(TestDb.ConnectionString))
                personId = c.ExecuteScalar<int>("INSERT INTO tPerson (sPerson, sPersonLogin) VALUES ('Outsider', @login); SELECT CAST(SCOPE_IDENTITY() AS INT)", new { login });
            using (var request = new WebRequest(login))
                Assert.Equal(403, Assert.Throws<Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.CustomHttpException>(
                    () => request.Controller<TicketController>("TakeThis").TakeThis(ticketId, personId)).GetHttpCode());

            Assert.NotEqual(personId, tHdTicket.Get(ticketId).liHdTicketSolverPersonId);
        }

        [Fact]
        public void NotificationsOfAnotherPersonAreNotSubscribed()
        {
            int ticketId = NewTicket("Printer toner");
            using (var request = new WebRequest())
                Assert.Equal(403, Assert.Throws<Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.CustomHttpException>(
                    () => request.Controller<TicketController>("GetNotifications").GetNotifications(ServiceDesk.SolverId, ticketId)).GetHttpCode());

            using (var c = new SqlConnection(TestDb.ConnectionString))
                Assert.Equal(0, c.ExecuteScalar<int>("SELECT COUNT(*) FROM Subscriber WHERE TicketId = @ticketId", new { ticketId }));
        }

        /// <summary>
        /// The address that each script command of the ticket's detail hands its function (those in the detail's menus
        /// too), as the page renders it (Shared/Commands/_Commands: its action with its route values, or the address in
        /// its function), by the function's name; with the values that the address names.
        /// </summary>
        /// <summary>The commands of the ticket's detail, those of its menus too, as the signed-in person's request builds them.</summary>
        private static System.Collections.Generic.List<Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Commands.Command> DetailCommands(int ticketId)
        {
            var commands = Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Commands.Command.GetCommandFor(
                Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Commands.Command.CommandsFor.TicketIndex, TicketDetailsModel.Get(ticketId), false).ToList();
            for (int i = 0; i < commands.Count; i++)
                if (commands[i] is Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Commands.RollableCommand menu)
                    commands.AddRange(menu.Commands);
            return commands;
        }

        private static System.Collections.Generic.Dictionary<string, System.Collections.Specialized.NameValueCollection> ScriptAddresses(int ticketId, string login = "admin")
        {
            using (var request = new WebRequest(login))
            {
                var url = request.Controller<TicketController>("GetDetailCommands").Url;
                var commands = DetailCommands(ticketId);
                var addresses = new System.Collections.Generic.Dictionary<string, System.Collections.Specialized.NameValueCollection>();
                foreach (var command in commands.Where(c => c.Function != null && c.Function.Contains("('")))
                {
                    string address = command.PutUrlIntoJSFunction ? url.Action(command.Action, command.Controller, command.RouteVariables) : command.Function.Split('\'')[1];
                    var values = System.Web.HttpUtility.ParseQueryString(new Uri(new Uri("http://localhost"), address).Query);
                    values["path"] = new Uri(new Uri("http://localhost"), address).AbsolutePath;
                    addresses[command.Function.Replace("onclick=", "").Split('(')[0]] = values;
                }
                return addresses;
            }
        }

        [Fact]
        public void SolverTakesTheTicketByItsCommand()
        {
            int ticketId = NewTicket("Mouse");
            var take = ScriptAddresses(ticketId, ServiceDesk.SolverLogin)["TakeThisControl"];
            Assert.Equal("/Ticket/TakeThis/" + ticketId, take["path"]);
            using (var request = new WebRequest(ServiceDesk.SolverLogin))
                request.Controller<TicketController>("TakeThis").TakeThis(ticketId, int.Parse(take["Person"]));

            Assert.Equal(ServiceDesk.SolverId, tHdTicket.Get(ticketId).liHdTicketSolverPersonId);
        }

        [Fact]
        public void StateChangeAndReadMarksOfTheDetailsCommandsReachTheirActions()
        {
            int ticketId = NewTicket("Monitor");
            var addresses = ScriptAddresses(ticketId);
            var change = addresses["ChangeStateControl"];
            using (var request = new WebRequest())
            {
                Assert.IsType<JsonResult>(request.Controller<TicketController>("ChangeTicketStateWarning").ChangeTicketStateWarning(int.Parse(change["ticketId"]), int.Parse(change["stateId"]), true));
                var read = addresses["markAsRead"];
                Assert.IsType<JsonResult>(request.Controller<TicketController>("ReadAllEvents").ReadAllEvents(int.Parse(read["ticketId"]), int.Parse(read["personId"]), int.Parse(read["fullMode"])));
                Assert.Equal("/Tickets/MarkAsUnread", addresses["markAsUnread"]["path"]);
                Assert.IsType<JsonResult>(request.Controller<TicketsController>("MarkAsUnread").MarkAsUnread(addresses["markAsUnread"]["selectedTickets"]));
            }

            Assert.Equal(int.Parse(change["stateId"]), tHdTicket.Get(ticketId).TicketStateId);
        }

        /// <summary>
        /// The ticket detail's links (those of its menus and of its diary's first row too), for the administrator, a solver and a requester:
        /// each opens its action with its route values bound as MVC binds them (a redirect followed), and its form shows
        /// the ticket (a new linked ticket's form links it).
        /// </summary>
        [Fact]
        public void DetailsCommandsOpenTheirForms()
        {
            int ticketId = NewTicket("Projector");
            string requester = "requester" + ticketId;
            using (var c = new SqlConnection(TestDb.ConnectionString))
                c.Execute("UPDATE tHdTicket SET liHdTicketUserPersonId = @id WHERE iHdTicketId = @ticketId", new { ticketId,
                    id = c.ExecuteScalar<int>("INSERT INTO tPerson (sPerson, sPersonLogin) VALUES ('Requester', @requester); SELECT CAST(SCOPE_IDENTITY() AS INT)", new { requester }) });
            foreach (var login in new[] { "admin", ServiceDesk.SolverLogin, requester })
            {
                System.Collections.Generic.List<Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Commands.Command> commands;
                using (var request = new WebRequest(login))
                {
                    commands = DetailCommands(ticketId);
                    commands.AddRange(Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Commands.Command.GetCommandFor(Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Commands.Command.CommandsFor.ActDiary,
                        ActDetailModel.LoadAct(tHdTicket.GetStartingAct(ticketId).iActId, ActDetailModel.ActType.Act, ticketId)));
                }
                foreach (var command in commands.Where(c => c.Function == null && !string.IsNullOrEmpty(c.Action) && c.Action != "FILLER"))
                    using (var request = new WebRequest(login))
                    {
                        ActionResult result = new RedirectToRouteResult(new System.Web.Routing.RouteValueDictionary(command.RouteVariables) { ["controller"] = command.Controller, ["action"] = command.Action });
                        System.Web.Mvc.Controller controller = null;
                        while (result is RedirectToRouteResult redirect)
                        {
                            string name = (string)redirect.RouteValues["controller"], action = (string)redirect.RouteValues["action"];
                            controller = name == "Act" ? request.Controller<ActController>(action) : name == "Tickets" ? request.Controller<TicketsController>(action) : (System.Web.Mvc.Controller)request.Controller<TicketController>(action);
                            result = Follow(controller, redirect);
                        }
                        string html = request.Html(controller, result);
                        Assert.True(html.Contains(result is ContentResult ? ticketId.ToString() : "Projector") || html.Contains("name=\"LinkedTicketId\" type=\"hidden\" value=\"" + ticketId + "\""), login + ": " + command.Controller + "/" + command.Action);
                    }
            }
        }

        [Fact]
        public void MergeCommandOfTheDetailOpensTheMergeFormOfTheTicket()
        {
            int ticketId = NewTicket("Duplicate request");
            using (var request = new WebRequest())
            {
                var merge = new System.Web.Routing.RouteValueDictionary(DetailCommands(ticketId).First(c => c.Action == "Merge").RouteVariables);
                var page = request.Controller<TicketsController>("Merge");
                Assert.Contains("Duplicate request", request.Html(page, page.Merge((string)merge["selectedTickets"])));
            }
        }

        [Fact]
        public void TicketIsRemovedAndRestoredByItsCommands()
        {
            int ticketId = NewTicket("Old printer");
            using (var request = new WebRequest())
                request.Controller<TicketsController>("Remove").Remove(ScriptAddresses(ticketId)["RemoveTicket"]["selectedTickets"]);
            Assert.NotNull(tHdTicket.Get(ticketId).dHdTicketRemoved);

            using (var request = new WebRequest())
                request.Controller<TicketsController>("RestoreRemoved").RestoreRemoved(ScriptAddresses(ticketId)["RemoveTicket"]["selectedTickets"]);
            Assert.Null(tHdTicket.Get(ticketId).dHdTicketRemoved);
        }

        [Fact]
        public void ApproversMessageIsPreviewedOnTheStateChangeAndShownOnTheApproversForm()
        {
            int sectionId, approvalStateId;
            using (var c = new SqlConnection(TestDb.ConnectionString))
            {
                // A process whose approval state starts its approval itself, with no message template of its own.
                int processId = c.ExecuteScalar<int>("INSERT INTO TicketType (TicketType) VALUES ('Purchase'); SELECT CAST(SCOPE_IDENTITY() AS INT)");
                Func<string, int, int> state = (name, behavior) => c.ExecuteScalar<int>(
                    "INSERT INTO TicketState (TicketState, TicketTypeId, TicketStateBehaviorId, TransitToAllStates, [Order]) VALUES (@name, @processId, @behavior, 1, @behavior); SELECT CAST(SCOPE_IDENTITY() AS INT)",
                    new { name, processId, behavior });
                state("New", 1);
                state("Resolved", 3);
                approvalStateId = state("Approval", 5);
                c.Execute("UPDATE TicketState SET IsApprovalState = 1, ApprovalAutoStart = 1 WHERE id = @approvalStateId", new { approvalStateId });
                sectionId = c.ExecuteScalar<int>(@"INSERT INTO tHdSection (sHdSection, TicketTypeId, sHdSectionMessageTagPrefix, sHdSectionMessageTagSuffix)
VALUES ('Purchases', @processId, '[#', ']'); SELECT CAST(SCOPE_IDENTITY() AS INT)", new { processId });
                c.Execute("INSERT INTO tHdSectionRights (liHdSectionRightsHdSectionId, liHdSectionRightsPersonId, bHdSectionRightsSolver, bHdSectionRightsOperator, bHdSectionRightsManager) VALUES (@sectionId, @AdminId, 1, 1, 1)",
                    new { sectionId, ServiceDesk.AdminId });
                c.Execute("INSERT INTO tSlaRights (liSlaRightsSlaId, liSlaRightsPersonId, liHdSectionId, bSlaRightsDefault) VALUES (@SlaId, @AdminId, @sectionId, 1)", new { ServiceDesk.SlaId, ServiceDesk.AdminId, sectionId });
            }
            tPerson.ClearUserRightsCache(ServiceDesk.AdminId);
            int ticketId = NewTicket("New monitor", sectionId);
            using (var request = new WebRequest())
            {
                // The state change form links the approver's message as it will be (the comment's place in it).
                var form = request.Controller<TicketController>("ChangeTicketState");
                string link = System.Text.RegularExpressions.Regex.Match(request.Html(form, form.ChangeTicketState(ticketId, approvalStateId)),
                    "href=\"(/Approval/ShowMessageForApproverPreview[^\"]*)\"").Groups[1].Value;
                var preview = request.Controller<ApprovalController>();
                Assert.Contains(System.Web.HttpUtility.HtmlEncode("<" + Localization.CommentForApprover + ">"), request.Html(preview, Follow(preview, System.Web.HttpUtility.HtmlDecode(link))));
            }
            // The approver's form loads his message: the comment the approval was started with.
            ticketId = NewTicket("New docking station");
            Post<TicketStartApprovalModel>(ticketId, "StartApproval", c => c.StartApproval(ticketId), m =>
            {
                m.StateId = ServiceDesk.ApprovalStateId;
                m.ApproverIds = ServiceDesk.SolverId.ToString();
                m.ApprovalNotice = "Please approve the monitor.";
            }, (c, m) => c.StartApproval(m));
            int itemId = API.SD.Approval.GetCurrentApprovalItems(ticketId).Single(i => i.liHdTicketApprovalItemPersonId == ServiceDesk.SolverId).iHdTicketApprovalItemId;
            using (var request = new WebRequest(ServiceDesk.SolverLogin))
            {
                var form = request.Controller<TicketController>("Approve");
                string load = System.Text.RegularExpressions.Regex.Match(request.Html(form, form.Approve(itemId)), "<div class=\"message-for-approver\" data-load=\"([^\"]*)\"").Groups[1].Value;
                var message = request.Controller<ApprovalController>();
                Assert.Contains("Please approve the monitor.", request.Html(message, Follow(message, System.Web.HttpUtility.HtmlDecode(load))));
            }
        }

        [Fact]
        public void ApproverWithoutRightsInTheTicketsServiceDoesNotCancelItsApproval()
        {
            int ticketId = NewTicket("New laptop"), personId;
            string login = "approver" + ticketId;
            using (var c = new SqlConnection(TestDb.ConnectionString))
                personId = c.ExecuteScalar<int>("INSERT INTO tPerson (sPerson, sPersonLogin) VALUES ('Approver', @login); SELECT CAST(SCOPE_IDENTITY() AS INT)", new { login });
            Post<TicketStartApprovalModel>(ticketId, "StartApproval", c => c.StartApproval(ticketId), m =>
            {
                m.StateId = ServiceDesk.ApprovalStateId;
                m.ApproverIds = personId.ToString();
            }, (c, m) => c.StartApproval(m));
            int itemId = API.SD.Approval.GetCurrentApprovalItems(ticketId).Single().iHdTicketApprovalItemId;
            using (var request = new WebRequest(login))
                Assert.Equal(403, Assert.Throws<Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.CustomHttpException>(
                    () => request.Controller<TicketController>("CancelApprovalItems").CancelApprovalItems(ticketId, new[] { itemId })).GetHttpCode());

            Assert.True(tHdTicket.ApprovalInProgress(ticketId));
        }

        [Fact]
        public void ApprovalsTabListsTheStartedApproval()
        {
            int ticketId = NewTicket("New headset");
            Post<TicketStartApprovalModel>(ticketId, "StartApproval", c => c.StartApproval(ticketId), m =>
            {
                m.StateId = ServiceDesk.ApprovalStateId;
                m.ApproverIds = ServiceDesk.SolverId.ToString();
            }, (c, m) => c.StartApproval(m));

            using (var request = new WebRequest())
            {
                var controller = request.Controller<TicketController>("GetDetailContent");
                string html = request.Html(controller, controller.GetDetailContent(ticketId, "approvals"));
                Assert.Contains(System.Web.HttpUtility.HtmlEncode(Localization.WaitingForApprove), html);
                // The approver's row links the message for the approver.
                Assert.Contains("type=1\">" + Localization.Event + "</a>", html);
            }
        }

        [Fact]
        public void ApprovalsTabEventOpensTheApproversComment()
        {
            int ticketId = NewTicket("New chair");
            Post<TicketStartApprovalModel>(ticketId, "StartApproval", c => c.StartApproval(ticketId), m =>
            {
                m.StateId = ServiceDesk.ApprovalStateId;
                m.ApproverIds = ServiceDesk.SolverId.ToString();
            }, (c, m) => c.StartApproval(m));
            int itemId = API.SD.Approval.GetCurrentApprovalItems(ticketId).Single().iHdTicketApprovalItemId;
            Post<TicketApprovalModel>(ticketId, "Approve", c => c.Approve(itemId), m =>
            {
                m.ApprovalResultTicket = tHdTicketApprovalItem.ApprovalResult.Accepted;
                m.Message = "The old one is broken.";
            }, (c, m) => c.Approve(m), ServiceDesk.SolverLogin);

            using (var request = new WebRequest())
            {
                var controller = request.Controller<TicketController>("GetDetailContent");
                string link = System.Text.RegularExpressions.Regex.Match(request.Html(controller, controller.GetDetailContent(ticketId, "approvals")), "href=\"([^\"]*type=3)\"").Groups[1].Value;
                var page = request.Controller<ActController>();
                string act = request.Html(page, Follow(page, System.Net.WebUtility.HtmlDecode(link)));
                // The approver's notes are a document of their own, in the page's frame.
                string frame = System.Text.RegularExpressions.Regex.Match(act, "<iframe[^>]* src=\"([^\"]*)\"").Groups[1].Value;
                var notes = request.Controller<ActController>();
                Assert.Contains("The old one is broken.", request.Html(notes, Follow(notes, System.Net.WebUtility.HtmlDecode(frame))));
            }
        }

        [Fact]
        public void ParentIsNotResolvedWhileItsChildIsOpen()
        {
            int parentId = NewTicket("New office"), childId = NewTicket("Desks for the new office");
            int relationId;
            using (var request = new WebRequest())
            {
                var form = request.Controller<TicketController>("AddRelation");
                var opened = (PartialViewResult)form.AddRelation(childId, "Desks");
                Assert.Contains("Desks", request.Html(form, opened));
                var relation = (RelationModel)opened.Model;
                relation.BeginTicketId = parentId;
                var controller = request.Controller<TicketController>("AddRelation");
                var result = controller.AddRelation(relation);
                Assert.True(result is JsonResult, WebRequest.Errors(controller));
                relationId = (int)((JsonResult)result).Data;

                var resolve = (TicketResolveModel)((ViewResult)request.Controller<TicketController>("Resolve").Resolve(parentId)).Model;
                Assert.False(resolve.HasClosedAllChildRequests);
            }
            using (var request = new WebRequest())
            {
                request.Controller<TicketController>("RemoveRelation").RemoveRelation(relationId);
                var resolve = (TicketResolveModel)((ViewResult)request.Controller<TicketController>("Resolve").Resolve(parentId)).Model;
                Assert.True(resolve.HasClosedAllChildRequests);
            }
        }

        [Fact]
        public void RelationsTabsSecondPageListsTheTicketsOwnRelations()
        {
            int ticketId = NewTicket("Move the office"), otherId = NewTicket("Move the lab");
            int[] related = { NewTicket("Move the desks"), NewTicket("Move the chairs"), NewTicket("Move the benches") };
            foreach (var (parent, child) in new[] { (ticketId, related[0]), (ticketId, related[1]), (otherId, related[2]) })
                using (var request = new WebRequest())
                {
                    var relation = (RelationModel)((PartialViewResult)request.Controller<TicketController>("AddRelation").AddRelation(child, "Move")).Model;
                    relation.BeginTicketId = parent;
                    Assert.True(request.Controller<TicketController>("AddRelation").AddRelation(relation) is JsonResult);
                }

            // The tab's list as its page renders it: the grid's type, its view, its columns and the page's parameters of its callbacks.
            string table;
            using (var request = new WebRequest())
            {
                request.Context.Session["MobileDevice"] = request.Context.Session["OutlookAddin"] = false;
                var controller = request.Controller<TicketController>("GetDetailContent");
                table = Regex.Match(request.Html(controller, controller.GetDetailContent(ticketId, "relations")), "<table class=\"grid\".*?</thead>", RegexOptions.Singleline).Value;
            }
            string Attribute(string name) => HttpUtility.HtmlDecode(Regex.Match(table, " " + name + "=\"([^\"]*)\"").Groups[1].Value);
            var options = JObject.Parse(Attribute("data-options"));
            // Its second page of one row, as grid.js posts it to Grid/CallbackAsync: the views' state and the page's parameters as texts.
            var model = new CallbackModel
            {
                callback = CallbackModel.Callbacks.SELECT, name = Attribute("data-type"), viewId = Guid.Parse(Attribute("data-view")),
                startRow = 1, recordsPerSelect = 1, archive = -1,
                fields = Regex.Matches(table, "<th data-id=\"([^\"]*)\"").Cast<Match>().Select(m => new CallbackModel.Field { id = m.Groups[1].Value }).ToList(),
                additionalData = (options["additionalData"] as JObject)?.Properties().ToDictionary(p => p.Name, p => (string)p.Value) ?? new Dictionary<string, string>()
            };
            model.additionalData["statestring"] = (string)options["state"];
            using (var request = new WebRequest())
            {
                request.Context.Session["MobileDevice"] = request.Context.Session["OutlookAddin"] = false;
                var answer = JObject.Parse(((ContentResult)request.Controller<GridController>("CallbackAsync").CallbackAsync(model, CancellationToken.None).Result).Content);
                Assert.Equal(2, (int)answer["rowCount"]);
                Assert.Equal(new[] { related[1].ToString() }, Regex.Matches((string)answer["html"], "data-key=\"(\\d+)\"").Cast<Match>().Select(m => m.Groups[1].Value));
            }
        }

        [Fact]
        public void ApprovalByChosenApproversMovesTheTicketOnItsResult()
        {
            int approvedId = NewTicket("New laptop"), rejectedId = NewTicket("New car");
            foreach (int ticketId in new[] { approvedId, rejectedId })
                Post<TicketStartApprovalModel>(ticketId, "StartApproval", c => c.StartApproval(ticketId), m =>
                {
                    m.StateId = ServiceDesk.ApprovalStateId;
                    m.ApproverIds = ServiceDesk.SolverId.ToString();
                }, (c, m) => c.StartApproval(m));
            Assert.Equal(ServiceDesk.ApprovalStateId, tHdTicket.Get(approvedId).TicketStateId);

            Func<int, int> itemOf = ticketId => API.SD.Approval.GetCurrentApprovalItems(ticketId).Single(i => i.liHdTicketApprovalItemPersonId == ServiceDesk.SolverId).iHdTicketApprovalItemId;
            int approvedItem = itemOf(approvedId), rejectedItem = itemOf(rejectedId);
            Post<TicketApprovalModel>(approvedId, "Approve", c => c.Approve(approvedItem), m => m.ApprovalResultTicket = tHdTicketApprovalItem.ApprovalResult.Accepted,
                (c, m) => c.Approve(m), ServiceDesk.SolverLogin);
            Post<TicketApprovalModel>(rejectedId, "Approve", c => c.Approve(rejectedItem), m => m.ApprovalResultTicket = tHdTicketApprovalItem.ApprovalResult.Rejected,
                (c, m) => c.Approve(m), ServiceDesk.SolverLogin);

            Assert.Equal(ServiceDesk.WorkedStateId, tHdTicket.Get(approvedId).TicketStateId);
            Assert.Equal(ServiceDesk.NewStateId, tHdTicket.Get(rejectedId).TicketStateId);
            using (var request = new WebRequest())
            {
                // The ticket's diary shows the approver's decision under its heading (tString 65).
                var controller = request.Controller<TicketController>("GetDetailContent");
                Assert.Contains("Approval: Approved", request.Html(controller, controller.GetDetailContent(approvedId, "communication", Mimerex.API.SD.Act.TicketLogMode.All)));
            }
        }
    }
}
