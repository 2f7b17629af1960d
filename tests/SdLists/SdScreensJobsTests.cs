using System;
using System.Linq;
using System.Text;
using System.Web.Mvc;
using Dapper;
using Microsoft.Data.SqlClient;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Controllers.SD;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using Mimerex.Tests.Sd;
using Mimerex.Tests.Web;
using Xunit;

namespace Mimerex.Tests.SdLists
{
    /// <summary>
    /// The jobs of the service desk's other screens (Controllers/SD: the e-mail client add-in,
    /// request templates, feedback, provider news, month bill, team, diary, service catalog,
    /// approval messages), called as their pages and forms call them.
    /// </summary>
    public class SdScreensJobsTests
    {
        private static SqlConnection Db() => new SqlConnection(TestDb.ConnectionString);

        [Fact]
        public void MailsBecomeTicketsShownInTheAddInForTheirKnownSender()
        {
            string sender = "jane" + Guid.NewGuid().ToString("N").Substring(0, 8) + "@example.test";
            string subject = "Printer jam " + Guid.NewGuid().ToString("N").Substring(0, 8);
            string eml = "Date: " + DateTime.UtcNow.ToString("r") + "\r\nFrom: Jane <" + sender + ">\r\nTo: desk@example.test\r\nSubject: " + subject +
                "\r\nMessage-ID: <" + Guid.NewGuid().ToString("N") + "@example.test>\r\nContent-Type: text/html; charset=utf-8\r\n\r\n<p>Paper is stuck.</p>\r\n";
            int mailId;
            using (var c = Db())
            {
                c.Execute("INSERT INTO tPerson (sPerson, sPersonLogin, sPersonEmail) VALUES ('Jane', @sender, @sender)", new { sender });
                mailId = c.ExecuteScalar<int>("INSERT INTO ReceivedMessage (EmlMail) VALUES (@eml); SELECT CAST(SCOPE_IDENTITY() AS INT)", new { eml = Encoding.UTF8.GetBytes(eml) });
            }

            using (var request = new WebRequest())
            {
                var model = (TicketsFromMailsModel)((ViewResult)request.Controller<TicketsController>("TicketsFromMails").TicketsFromMails(mailId.ToString())).Model;
                Assert.Equal(subject, model.sHdTicket);
                // The form posts its fields into a new model (the loaded mails stay behind).
                var posted = new TicketsFromMailsModel { stringEmailIds = model.stringEmailIds, mailSender = model.mailSender, SectionRequesterId = model.SectionRequesterId,
                    liHdTicketUserPersonId = model.liHdTicketUserPersonId, sHdTicket = model.sHdTicket, liHdTicketHdSectionId = Sd.ServiceDesk.SectionId };
                var controller = request.Controller<TicketsController>("TicketsFromMails");
                Assert.True(controller.TicketsFromMails(posted) is RedirectToRouteResult, WebRequest.Errors(controller));
            }
            int ticketId;
            using (var c = Db())
            {
                ticketId = c.QuerySingle<int>("SELECT iHdTicketId FROM tHdTicket WHERE sHdTicket = @subject", new { subject });
                Assert.Equal(0, c.ExecuteScalar<int>("SELECT COUNT(*) FROM ReceivedMessage WHERE id = @mailId", new { mailId }));
            }
            Assert.Equal(Sd.ServiceDesk.SectionId, tHdTicket.Get(ticketId).liHdTicketHdSectionId);

            using (var request = new WebRequest())
            {
                var controller = request.Controller<OutlookAddinController>();
                var page = (ViewResult)controller.Index(sender);
                Assert.Contains(((DefaultPageModel)page.Model).SendersCommunication, t => t.Id == ticketId);
                Assert.Contains(subject, request.Html(controller, page));
            }
        }

        [Fact]
        public void TemplateIsRemovedRestoredAndDeletedOnTheSecondRemoval()
        {
            int templateId;
            using (var c = Db())
                templateId = c.ExecuteScalar<int>("INSERT INTO TicketTemplate (Name, HdSectionId) VALUES ('Password reset', @SectionId); SELECT CAST(SCOPE_IDENTITY() AS INT)",
                    new { Sd.ServiceDesk.SectionId });
            Func<DateTime?> removed = () => { using (var c = Db()) return c.QuerySingleOrDefault<DateTime?>("SELECT RemovedDate FROM TicketTemplate WHERE id = @templateId", new { templateId }); };
            Func<TicketTemplatesController, string, bool> delete = (controller, ids) => (bool)controller.Delete(ids).Data;

            using (var request = new WebRequest())
                Assert.True(delete(request.Controller<TicketTemplatesController>("Delete"), templateId.ToString()));
            Assert.NotNull(removed());
            using (var request = new WebRequest())
                request.Controller<TicketTemplatesController>("Restore").Restore(templateId.ToString());
            Assert.Null(removed());

            using (var request = new WebRequest())
            {
                delete(request.Controller<TicketTemplatesController>("Delete"), templateId.ToString());
                delete(request.Controller<TicketTemplatesController>("Delete"), templateId.ToString());
            }
            using (var c = Db())
                Assert.Equal(0, c.ExecuteScalar<int>("SELECT COUNT(*) FROM TicketTemplate WHERE id = @templateId", new { templateId }));
        }

        [Fact]
        public void ObjectsTemplatesAreListedForIt()
        {
            int templateId, nodeId;
            byte[] svg = Encoding.UTF8.GetBytes("<svg id=\"" + Guid.NewGuid().ToString("N") + "\"/>");
            using (var c = Db())
            {
                templateId = c.ExecuteScalar<int>("INSERT INTO TicketTemplate (Name, HdSectionId) VALUES ('Toner', @SectionId); SELECT CAST(SCOPE_IDENTITY() AS INT)", new { Sd.ServiceDesk.SectionId });
                nodeId = AmJobs.AmRows.Node(c, "Printer");
                c.Execute("UPDATE tblNode SET lintIconId = @iconId WHERE intNodeId = @nodeId",
                    new { iconId = c.ExecuteScalar<int>("INSERT INTO tblIcon (txtDesc, Svg) VALUES ('Printer', @svg); SELECT CAST(SCOPE_IDENTITY() AS INT)", new { svg }), nodeId });
                c.Execute("INSERT INTO TicketTemplateNode (NodeId, TicketTemplateId) VALUES (@nodeId, @templateId)", new { nodeId, templateId });
            }
            using (var request = new WebRequest())
            {
                var controller = request.Controller<TicketTemplatesController>("Index");
                var page = (ViewResult)controller.Index(nodeId);
                Assert.Equal(new object[] { templateId }, ((TicketTemplatesModel)page.Model).Grid.InitialSelect(null).Records.Select(r => r["id"]));
                string html = request.Html(controller, page);
                Assert.Matches(@">\s*Toner\s*<", html);
                // The template's object is shown with its own icon.
                var icon = request.Controller<Mimerex.ServiceDesk.ServiceDeskWebApp.Controllers.AM.ObjectController>("Icon");
                Assert.Equal(svg, ((FileContentResult)TicketJobsTests.Follow(icon, System.Net.WebUtility.HtmlDecode(System.Text.RegularExpressions.Regex.Match(html, "/Object/Icon[^\"']*").Value))).FileContents);
            }
        }

        [Fact]
        public void MonthBillListsTheTicketsWithWorkInTheChosenMonth()
        {
            int ticketId = TicketJobsTests.NewTicket("Server move");
            var now = DateTime.UtcNow;
            using (var c = Db())
                c.Execute("INSERT INTO tAct (liActHdTicketId, sAct, dAct, liActKindId, liActFromPersonId, nActWorkHours, bNoCharge) VALUES (@ticketId, 'Moved', @now, 8, 1, 3, 0)",
                    new { ticketId, now });
            API.Common.DbProperty.ServiceDesk_WebApp_MonthBill_Enable = true;
            string html = null;
            Func<DateTime, int[]> billed = month =>
            {
                using (var request = new WebRequest())
                {
                    var controller = request.Controller<MonthBillController>();
                    var page = (ViewResult)controller.Index(month.Month, month.Year);
                    html = request.Html(controller, page);
                    return ((MonthBillModels)page.Model).Grid.InitialSelect(null).Records.Select(r => Convert.ToInt32(r["iHdTicketId"])).ToArray();
                }
            };

            Assert.Contains(ticketId, billed(now));
            Assert.Matches(@">\s*Server move\s*<", html);
            Assert.DoesNotContain(ticketId, billed(now.AddMonths(-1)));
        }

        [Fact]
        public void TeamManagerSeesThePeopleHeManages()
        {
            string manager = "manager" + Guid.NewGuid().ToString("N").Substring(0, 8);
            string email = "employee" + Guid.NewGuid().ToString("N").Substring(0, 8) + "@example.test";
            int employeeId;
            using (var c = Db())
            {
                int managerId = c.ExecuteScalar<int>("INSERT INTO tPerson (sPerson, sPersonLogin) VALUES ('Manager', @manager); SELECT CAST(SCOPE_IDENTITY() AS INT)", new { manager });
                int roleId = c.ExecuteScalar<int>("INSERT INTO tRole (sRole, RoleBehaviorId) VALUES ('Team managers', 4); SELECT CAST(SCOPE_IDENTITY() AS INT)");
                c.Execute("INSERT INTO tRolePerson (liRolePersonRoleId, liRolePersonPersonId) VALUES (@roleId, @managerId)", new { roleId, managerId });
                Func<string, int?, int> person = (name, managedBy) => c.ExecuteScalar<int>("INSERT INTO tPerson (sPerson, liPersonManagerPersonId) VALUES (@name, @managedBy); SELECT CAST(SCOPE_IDENTITY() AS INT)", new { name, managedBy });
                employeeId = person("Employee", managerId);
                c.Execute("UPDATE tPerson SET sPersonEmail = @email WHERE iPersonId = @employeeId", new { email, employeeId });
                person("Someone else's employee", Sd.ServiceDesk.AdminId);
            }
            using (var request = new WebRequest(manager))
            {
                var controller = request.Controller<TeamManagementController>();
                var page = (ViewResult)controller.Index(null);
                var team = ((TeamManagementModel)page.Model).tmGrid.InitialSelect(null).Records.Select(r => Convert.ToInt32(r["iPersonId"])).ToList();
                Assert.Equal(new[] { employeeId }, team);
                Assert.Contains(email, request.Html(controller, page));
            }
        }

        [Fact]
        public void DiaryShowsTheEventsOfTicketsThatAreNotRemoved()
        {
            string name = "Diary" + Guid.NewGuid().ToString("N").Substring(0, 8);
            int ticketId = TicketJobsTests.NewTicket(name);
            Func<int> listed = () =>
            {
                using (var request = new WebRequest())
                {
                    // What Global.asax keeps in the session of a desktop browser's request.
                    request.Context.Session["MobileDevice"] = request.Context.Session["OutlookAddin"] = false;
                    return TicketsListJobsTests.Rows(((DiaryModel)((ViewResult)request.Controller<DiaryController>().Index()).Model).Grid, name);
                }
            };
            Assert.NotEqual(0, listed());
            using (var request = new WebRequest())
            {
                request.Context.Session["MobileDevice"] = request.Context.Session["OutlookAddin"] = false;
                var controller = request.Controller<DiaryController>();
                var page = (ViewResult)controller.Index();
                // The first page of events under a filter of their subject on the ticket's name (as a saved view keeps it).
                var view = ((DiaryModel)page.Model).Grid.ActiveView;
                view.FilterActive = true;
                view.Columns.Single(c => c.Definition.Id == "sAct").Filter = name;
                Assert.Contains(name, request.Html(controller, page));
            }

            using (var request = new WebRequest())
                request.Controller<TicketsController>("Remove").Remove(ticketId.ToString());
            Assert.Equal(0, listed());
        }

        [Fact]
        public void CatalogOpensAtTheFolderOfThePersonsOnlyService()
        {
            string login = "requester" + Guid.NewGuid().ToString("N").Substring(0, 8);
            int folderId;
            using (var c = Db())
            {
                int personId = c.ExecuteScalar<int>("INSERT INTO tPerson (sPerson, sPersonLogin) VALUES ('Requester', @login); SELECT CAST(SCOPE_IDENTITY() AS INT)", new { login });
                Func<string, int?, int, int> section = (name, parentId, folder) => c.ExecuteScalar<int>(@"INSERT INTO tHdSection (sHdSection, TicketTypeId, liHdSectionParentHdSectionId, bHdSectionFolder, ShowInServiceCatalog)
VALUES (@name, @ProcessId, @parentId, @folder, 1); SELECT CAST(SCOPE_IDENTITY() AS INT)", new { name, Sd.ServiceDesk.ProcessId, parentId, folder });
                folderId = section("Office", null, 1);
                int serviceId = section("Furniture", folderId, 0);
                c.Execute("INSERT INTO tSlaRights (liSlaRightsSlaId, liSlaRightsPersonId, liHdSectionId, bSlaRightsDefault) VALUES (@SlaId, @personId, @serviceId, 1)",
                    new { Sd.ServiceDesk.SlaId, personId, serviceId });
            }
            // The person sees only the folder that leads to his service, and the catalog skips a root of one entry.
            using (var request = new WebRequest(login))
            {
                var root = (RedirectToRouteResult)request.Controller<NewTicketController>("SectionCatalog").SectionCatalog((int?)null);
                Assert.Equal("SectionCatalog", root.RouteValues["action"]);
                Assert.Equal(folderId, root.RouteValues["id"]);
                var catalog = request.Controller<NewTicketController>("Index");
                Assert.Contains(">Office</a>", request.Html(catalog, catalog.Index()));
                // The folder named to the catalog's form opens in the catalog with its services.
                var folder = request.Controller<NewTicketController>();
                Assert.Contains("Furniture</a>", request.Html(folder, TicketJobsTests.Follow(folder, (RedirectToRouteResult)request.Controller<TicketController>("NewFromCatalog").NewFromCatalog(folderId))));
            }
        }

        [Fact]
        public void ApproverMessagePreviewShowsTheStatesTemplateWithItsAutomaticParts()
        {
            int ticketId = TicketJobsTests.NewTicket("New phone");
            int stateId;
            using (var c = Db())
                stateId = c.ExecuteScalar<int>(@"INSERT INTO TicketState (TicketState, TicketTypeId, TicketStateBehaviorId, IsApprovalState, CustomMessageForApproverTemplate)
VALUES ('Manager approval', @ProcessId, 5, 1, @template); SELECT CAST(SCOPE_IDENTITY() AS INT)",
                    new { Sd.ServiceDesk.ProcessId, template = "Please approve the phone.\r\n<span id=\"MimerexApprovalStepCurrentApprovers\">old</span>" });
            using (var request = new WebRequest())
            {
                // What the preview action shows before it links the attachments (it needs the host's application path).
                string message = ApprovalController.GetMessageForApproverForState(ticketId, stateId, Sd.ServiceDesk.AdminId);
                Assert.Contains("Please approve the phone.<br>", message);
                Assert.Contains("<span id=\"MimerexApprovalStepCurrentApprovers\"><i>&lt;", message);
                Assert.DoesNotContain(">old<", message);
            }
        }

        [Fact]
        public void SatisfiedLinkOfTheFeedbackMailRecordsTheRequestersFeedback()
        {
            int ticketId = TicketJobsTests.NewTicket("Laptop repaired");
            var link = Guid.NewGuid();
            int satisfiedId;
            using (var c = Db())
            {
                // The feedback column's value of order 1 (satisfied), a row of data.sql.
                int columnId = c.ExecuteScalar<int>("SELECT iColumnId FROM tColumn WHERE sColumn = 'FeedbackGeneral'");
                satisfiedId = c.ExecuteScalar<int>("SELECT iColumnValueId FROM tColumnValue WHERE liColumnId = @columnId AND nOrder = 1", new { columnId });
                c.Execute("UPDATE tHdTicket SET FeedbackLinkId = @link WHERE iHdTicketId = @ticketId", new { link, ticketId });
            }
            using (var request = new WebRequest("admin", "Id=" + link + "&FeedbackGeneral=satisfied"))
            {
                var controller = request.Controller<FeedbackController>();
                Assert.Contains("Laptop repaired", request.Html(controller, Assert.IsType<ViewResult>(controller.Index())));
            }

            using (var c = Db())
                Assert.Equal(satisfiedId, c.ExecuteScalar<int>("SELECT FeedbackGeneral FROM tHdTicket WHERE iHdTicketId = @ticketId", new { ticketId }));
        }

        [Fact]
        public void TicketsFeedbackLinkOffersTheChoicesAndStoresTheChosenOne()
        {
            int ticketId = TicketJobsTests.NewTicket("Monitor replaced");
            int unsatisfiedId;
            using (var c = Db())
            {
                c.Execute("UPDATE tHdSection SET UseFeedback = 1 WHERE iHdSectionId = @SectionId", new { Sd.ServiceDesk.SectionId });
                unsatisfiedId = c.QuerySingle<int>("SELECT V.iColumnValueId FROM tColumnValue V JOIN tColumn C ON C.iColumnId = V.liColumnId WHERE C.sColumn = 'FeedbackGeneral' AND V.nOrder = 4");
            }
            // The ticket's own link names it in its path: /Feedback/Index/{id}, the route's id.
            string link = API.SD.Ticket.GetFeedbackUrl(ticketId), html;
            Func<WebRequest, FeedbackController> page = request =>
            {
                var controller = request.Controller<FeedbackController>();
                controller.RouteData.Values["id"] = link.Substring(link.LastIndexOf('/') + 1);
                return controller;
            };
            using (var request = new WebRequest())
            {
                var controller = page(request);
                html = request.Html(controller, controller.Index());
                Assert.Contains("name=\"FeedbackGeneral\" type=\"radio\" value=\"4\"", html);
            }
            using (var request = new WebRequest())
            {
                // The form's fields as the page posts them, the choice of order 4 among them (Mono's HttpRequest takes a form through its internal SetForm).
                var form = (System.Collections.Specialized.NameValueCollection)Activator.CreateInstance(typeof(System.Web.HttpRequest).Assembly.GetType("System.Web.WebROCollection"), true);
                foreach (System.Text.RegularExpressions.Match input in System.Text.RegularExpressions.Regex.Matches(html, "<input type=\"hidden\" name=\"([^\"]*)\" value=\"([^\"]*)\""))
                    form.Add(input.Groups[1].Value, System.Web.HttpUtility.HtmlDecode(input.Groups[2].Value));
                form.Add("FeedbackGeneral", "4");
                typeof(System.Web.HttpRequest).GetMethod("SetForm", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).Invoke(request.Context.Request, new object[] { form });
                var controller = page(request);
                Assert.True(controller.Index() is RedirectResult, WebRequest.Errors(controller));
            }
            using (var c = Db())
                Assert.Equal(unsatisfiedId, c.ExecuteScalar<int>("SELECT FeedbackGeneral FROM tHdTicket WHERE iHdTicketId = @ticketId", new { ticketId }));

            // A link that names no ticket is answered with the page's message.
            using (var request = new WebRequest("admin", "Id=" + Guid.NewGuid()))
                Assert.Equal(Mimerex.ServiceDesk.ServiceDeskWebApp.Resources.Localization.FeedbackIdError,
                    Assert.Throws<System.Web.HttpException>(() => request.Controller<FeedbackController>().Index()).Message);
        }

        [Fact]
        public void FeedbackPostedFromALinkOfNoTicketIsAnsweredWithThePagesMessage()
        {
            using (var request = new WebRequest("admin", "Id=" + Guid.NewGuid()))
            {
                // The page's form as it posts it, the choice of order 1 among its fields (Mono's HttpRequest takes a form through its internal SetForm).
                var form = (System.Collections.Specialized.NameValueCollection)Activator.CreateInstance(typeof(System.Web.HttpRequest).Assembly.GetType("System.Web.WebROCollection"), true);
                form.Add("__fields__", "[{\"type\":\"control\",\"ctrl\":\"columns-control\",\"name\":\"FeedbackColumnsControl\"}]");
                form.Add("FeedbackColumnsControl.SectionId", Sd.ServiceDesk.SectionId.ToString());
                form.Add("FeedbackGeneral", "1");
                typeof(System.Web.HttpRequest).GetMethod("SetForm", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).Invoke(request.Context.Request, new object[] { form });
                var controller = request.Controller<FeedbackController>();
                Assert.IsType<ViewResult>(controller.Index());
                Assert.Equal(new[] { Mimerex.ServiceDesk.ServiceDeskWebApp.Resources.Localization.FeedbackIdError }, controller.ModelState.Values.SelectMany(v => v.Errors).Select(e => e.ErrorMessage));
            }
        }

        [Fact]
        public void SchemesListNamesTheProcessesThatUseTheScheme()
        {
            string scheme = "Purchases" + Guid.NewGuid().ToString("N").Substring(0, 8), process = "Buying" + Guid.NewGuid().ToString("N").Substring(0, 8);
            using (var c = Db())
            {
                int schemeId = c.ExecuteScalar<int>("INSERT INTO tApprovalSchema (sApprovalSchema) VALUES (@scheme); SELECT CAST(SCOPE_IDENTITY() AS INT)", new { scheme });
                int processId = c.ExecuteScalar<int>("INSERT INTO TicketType (TicketType) VALUES (@process); SELECT CAST(SCOPE_IDENTITY() AS INT)", new { process });
                c.Execute("INSERT INTO TicketState (TicketState, TicketTypeId, TicketStateBehaviorId, IsApprovalState, ApprovalSchemaId) VALUES ('Approval', @processId, 5, 1, @schemeId)", new { processId, schemeId });
            }
            using (var request = new WebRequest())
            {
                var grid = ((Mimerex.ServiceDesk.ServiceDeskWebApp.Models.ApprovalSchemes.ApprovalSchemesModel)((ViewResult)request.Controller<ApprovalSchemesController>().Index()).Model).Grid;
                var response = grid.GetSelCallRes(new Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Grid.Callbacks.CallbackModel
                {
                    callback = Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Grid.Callbacks.CallbackModel.Callbacks.SELECT,
                    viewId = grid.ActiveView.ViewId,
                    viewName = grid.ActiveView.Name,
                    filterActive = true,
                    additionalData = new System.Collections.Generic.Dictionary<string, string>(),
                    fields = new System.Collections.Generic.List<Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Grid.Callbacks.CallbackModel.Field> {
                        new Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Grid.Callbacks.CallbackModel.Field { id = "Scheme", filter = scheme },
                        new Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Grid.Callbacks.CallbackModel.Field { id = "UsedInProcesses" } }
                }, null);
                response.Execute();
                Assert.Equal(process, (string)Assert.Single(response.Records)["UsedInProcesses"]);
            }
        }
    }
}
