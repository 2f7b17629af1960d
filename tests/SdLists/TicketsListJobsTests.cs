using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Web.Mvc;
using Dapper;
using Microsoft.Data.SqlClient;
using Mimerex.API.Common;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Controllers.Common;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Controllers.SD;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Commands;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Grid;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Grid.Callbacks;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Tickets;
using Mimerex.Tests.Sd;
using Mimerex.Tests.Web;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Mimerex.Tests.SdLists
{
    /// <summary>
    /// The bulk actions of the ticket list (Controllers/SD/TicketsController): the tickets are
    /// selected, the action's form is opened with their ids (as the list posts "selectedTickets"),
    /// filled in and posted, and the tickets are read back.
    /// </summary>
    public class TicketsListJobsTests
    {
        private static string Selected(params int[] ids) => string.Join(",", ids);

        /// <summary>How many rows of the grid a filter on the ticket's name leaves, as the grid's select callback gives them.</summary>
        internal static int Rows(Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Grid.WebGrid grid, string ticketName)
        {
            return AdminJobs.AdminGrid.Select(grid, "sHdTicket", ticketName).RowCount;
        }

        /// <summary>Opens the bulk form of the selected tickets (its page names them), fills it in and posts it; the list is shown again.</summary>
        private static void Post<TModel>(string action, string shown, Func<TicketsController, ActionResult> open, Action<TModel> fill, Func<TicketsController, TModel, ActionResult> post, string login = "admin")
        {
            using (var request = new WebRequest(login))
            {
                var form = request.Controller<TicketsController>(action);
                Assert.Contains(shown, request.Html(form, open(form)));
            }
            using (var request = new WebRequest(login))
            {
                var model = (TModel)((ViewResult)open(request.Controller<TicketsController>(action))).Model;
                fill(model);
                var controller = request.Controller<TicketsController>(action);
                var result = post(controller, model);
                Assert.True(result is RedirectToRouteResult, WebRequest.Errors(controller));
            }
        }

        [Fact]
        public void RemovedTicketsAreRestored()
        {
            int a = TicketJobsTests.NewTicket("Old laptop"), b = TicketJobsTests.NewTicket("Old phone");
            using (var request = new WebRequest())
                request.Controller<TicketsController>("Remove").Remove(Selected(a, b));
            Assert.NotNull(tHdTicket.Get(a).dHdTicketRemoved);
            Assert.NotNull(tHdTicket.Get(b).dHdTicketRemoved);

            using (var request = new WebRequest())
                request.Controller<TicketsController>("RestoreRemoved").RestoreRemoved(Selected(a));
            Assert.Null(tHdTicket.Get(a).dHdTicketRemoved);
            Assert.NotNull(tHdTicket.Get(b).dHdTicketRemoved);
        }

        [Fact]
        public void MergedTicketsPassTheirActsToTheLowestTicket()
        {
            int target = TicketJobsTests.NewTicket("VPN down"), source = TicketJobsTests.NewTicket("VPN does not connect");
            int[] acts;
            using (var c = new SqlConnection(TestDb.ConnectionString))
                acts = c.Query<int>("SELECT iActId FROM tAct WHERE liActHdTicketId = @source", new { source }).ToArray();
            Post<TicketsMergeModel>("Merge", "VPN does not connect", c => c.Merge(Selected(source, target)), m =>
            {
                Assert.Equal(target, m.MergeToTicketId);
                m.SourceTicketIds = Selected(m.TicketList.Select(t => t.iHdTicketId).ToArray());
            }, (c, m) => c.Merge(m));

            Assert.NotNull(tHdTicket.Get(source).dHdTicketRemoved);
            using (var c = new SqlConnection(TestDb.ConnectionString))
                Assert.Equal(new[] { target }, c.Query<int>("SELECT DISTINCT liActHdTicketId FROM tAct WHERE iActId IN @acts", new { acts }));
        }

        [Fact]
        public void TagIsSetOnTheSelectedTickets()
        {
            int a = TicketJobsTests.NewTicket("Toner"), b = TicketJobsTests.NewTicket("Paper");
            int tagTypeId;
            using (var c = new SqlConnection(TestDb.ConnectionString))
                tagTypeId = c.ExecuteScalar<int>("INSERT INTO TicketTagType (Name, Color) VALUES ('Urgent', 'red'); SELECT CAST(SCOPE_IDENTITY() AS INT)");
            using (var request = new WebRequest())
                request.Controller<TicketsController>("SetTag").SetTag(Selected(a, b), tagTypeId);

            using (var c = new SqlConnection(TestDb.ConnectionString))
                Assert.Equal(2, c.ExecuteScalar<int>("SELECT COUNT(*) FROM TicketTag WHERE TicketId IN @ids AND PersonId = @AdminId AND TicketTagTypeId = @tagTypeId",
                    new { ids = new[] { a, b }, Sd.ServiceDesk.AdminId, tagTypeId }));
        }

        [Fact]
        public void TicketsAreMarkedReadAndUnread()
        {
            int a = TicketJobsTests.NewTicket("Projector"), b = TicketJobsTests.NewTicket("Speaker");
            Func<int> unread = () =>
            {
                using (var c = new SqlConnection(TestDb.ConnectionString))
                    return c.ExecuteScalar<int>("SELECT COUNT(*) FROM PersonTicketDisplay WHERE TicketId IN @ids AND PersonId = @AdminId AND EventsNotDisplayed = 1",
                        new { ids = new[] { a, b }, Sd.ServiceDesk.AdminId });
            };
            using (var request = new WebRequest())
                request.Controller<TicketsController>("MarkAsRead").MarkAsRead(Selected(a, b));
            Assert.Equal(0, unread());

            using (var request = new WebRequest())
                request.Controller<TicketsController>("MarkAsUnread").MarkAsUnread(Selected(a, b));
            Assert.Equal(2, unread());
        }

        [Fact]
        public void SelectedTicketsAreResolvedAndReopened()
        {
            int a = TicketJobsTests.NewTicket("Disk full"), b = TicketJobsTests.NewTicket("Disk slow");
            Post<TicketsResolveModel>("Resolve", "Disk slow", c => c.Resolve(Selected(a, b)), m => m.Message = "Cleaned up.", (c, m) => c.Resolve(m));
            Assert.All(new[] { a, b }, id => Assert.Equal(Sd.ServiceDesk.ResolvedStateId, tHdTicket.Get(id).TicketStateId));

            Post<TicketsReopenModel>("Reopen", "Disk slow", c => c.Reopen(Selected(a, b)), m => m.Message = "Full again.", (c, m) => c.Reopen(m));
            Assert.All(new[] { a, b }, id => Assert.Null(tHdTicket.Get(id).dHdTicketResolved));
        }

        [Fact]
        public void SelectedTicketsAreAssignedToTheSolver()
        {
            int a = TicketJobsTests.NewTicket("Wi-Fi"), b = TicketJobsTests.NewTicket("Wi-Fi password");
            Post<TicketsAssignModel>("Assign", "Wi-Fi password", c => c.Assign(Selected(a, b)), m =>
            {
                m.NewSolverId = Sd.ServiceDesk.SolverId;
                m.Message = "Please have a look.";
            }, (c, m) => c.Assign(m));

            Assert.All(new[] { a, b }, id => Assert.Equal(Sd.ServiceDesk.SolverId, tHdTicket.Get(id).liHdTicketSolverPersonId));
        }

        [Fact]
        public void SelectedTicketsGetTheNewDeadline()
        {
            int a = TicketJobsTests.NewTicket("Audit"), b = TicketJobsTests.NewTicket("Audit report");
            var deadline = new DateTime(2032, 3, 4, 10, 0, 0, DateTimeKind.Utc);
            Post<TicketsDeadlineModel>("Deadline", "Audit report", c => c.Deadline(Selected(a, b)), m =>
            {
                m.Deadline = new CustomDateTimeModel(deadline);
                m.Message = "Postponed.";
            }, (c, m) => c.Deadline(m));

            Assert.All(new[] { a, b }, id => Assert.Equal(deadline, tHdTicket.Get(id).dHdTicketDeadline));
        }

        [Fact]
        public void SelectedTicketsAreMovedToTheOtherSection()
        {
            int a = TicketJobsTests.NewTicket("Broken screen"), b = TicketJobsTests.NewTicket("Broken dock");
            Post<TicketsMoveToService>("MoveToService", "Broken dock", c => c.MoveToService(Selected(a, b)), m =>
            {
                m.liHdSectionId = Sd.ServiceDesk.OtherSectionId;
                m.Message = "Hardware.";
            }, (c, m) => c.MoveToService(m));

            Assert.All(new[] { a, b }, id => Assert.Equal(Sd.ServiceDesk.OtherSectionId, tHdTicket.Get(id).liHdTicketHdSectionId));
        }

        [Fact]
        public void SolverTakesTheSelectedTickets()
        {
            int a = TicketJobsTests.NewTicket("Headset"), b = TicketJobsTests.NewTicket("Webcam");
            using (var request = new WebRequest(Sd.ServiceDesk.SolverLogin))
            {
                // The confirmation names the tickets.
                object confirmation = ((JsonResult)request.Controller<TicketsController>("TakeThis").TakeThis(Selected(a, b))).Data;
                Assert.Contains("Webcam", (string)confirmation.GetType().GetProperty("content").GetValue(confirmation));
            }
            using (var request = new WebRequest(Sd.ServiceDesk.SolverLogin))
                Assert.IsType<JsonResult>(request.Controller<TicketsController>("TakeThis").TakeThis(new TicketsTakeThisModel { TicketIds = Selected(a, b) }));

            Assert.All(new[] { a, b }, id => Assert.Equal(Sd.ServiceDesk.SolverId, tHdTicket.Get(id).liHdTicketSolverPersonId));
        }

        [Fact]
        public void OneSelectedTicketIsTakenAndEditedOnTheTicketsOwnForms()
        {
            int taken = TicketJobsTests.NewTicket("Docking station"), edited = TicketJobsTests.NewTicket("Docking cable");
            string takeThisUrl;
            using (var request = new WebRequest(Sd.ServiceDesk.SolverLogin))
            {
                object answer = ((JsonResult)request.Controller<TicketsController>("TakeThis").TakeThis(Selected(taken))).Data;
                takeThisUrl = (string)answer.GetType().GetProperty("takeThisUrl").GetValue(answer);
            }
            // The ticket's own Take this, posted as TakeThisControl posts the address.
            using (var request = new WebRequest(Sd.ServiceDesk.SolverLogin, new Uri(new Uri("http://localhost"), takeThisUrl).Query.TrimStart('?')))
            {
                request.Context.Request.RequestType = "POST";
                Assert.IsType<JsonResult>(TicketJobsTests.Follow(request.Controller<TicketController>(), takeThisUrl));
            }
            Assert.Equal(Sd.ServiceDesk.SolverId, tHdTicket.Get(taken).liHdTicketSolverPersonId);

            using (var request = new WebRequest())
            {
                var redirect = (RedirectToRouteResult)request.Controller<TicketsController>("Edit").Edit(Selected(edited));
                var controller = request.Controller<TicketController>();
                Assert.Contains("Docking cable", request.Html(controller, TicketJobsTests.Follow(controller, redirect)));
            }
        }

        [Fact]
        public void OneSelectedTicketOpensTheTicketsOwnForms()
        {
            int id = TicketJobsTests.NewTicket("Keyboard");
            var jobs = new Func<TicketsController, ActionResult>[] { c => c.Resolve(Selected(id)), c => c.Reopen(Selected(id)), c => c.Deadline(Selected(id)),
                c => c.MoveToService(Selected(id)), c => c.Assign(Selected(id)), c => c.Act(Selected(id), tActKind.ActKind.Note) };
            foreach (var job in jobs)
                using (var request = new WebRequest())
                {
                    var redirect = (RedirectToRouteResult)job(request.Controller<TicketsController>());
                    var controller = request.Controller<TicketController>((string)redirect.RouteValues["action"]);
                    var form = TicketJobsTests.Follow(controller, redirect);
                    // Send message goes on to the act's form for the ticket.
                    if (form is RedirectToRouteResult act)
                        Assert.Equal(id, act.RouteValues["ticketId"]);
                    else
                        Assert.Contains("Keyboard", request.Html(controller, form));
                }
        }

        [Fact]
        public void NoteIsWrittenToEachSelectedTicket()
        {
            int a = TicketJobsTests.NewTicket("Licence"), b = TicketJobsTests.NewTicket("Licence key");
            Post<TicketsNewActModel>("Act", "Licence key", c => c.Act(Selected(a, b), tActKind.ActKind.Note), m =>
            {
                m.Subject = "Ordered";
                m.Text = "<p>The licences are ordered.</p>";
                m.DatetimeOfCreate = new CustomDateTimeModel();
            }, (c, m) => c.Act(m));

            using (var c = new SqlConnection(TestDb.ConnectionString))
                Assert.Equal(2, c.ExecuteScalar<int>("SELECT COUNT(*) FROM tAct WHERE liActHdTicketId IN @ids AND sAct = 'Ordered' AND liActKindId = @kind",
                    new { ids = new[] { a, b }, kind = (int)tActKind.ActKind.Note }));
        }

        [Fact]
        public void NoteWithAWrongDateIsNotWritten()
        {
            int a = TicketJobsTests.NewTicket("Backup"), b = TicketJobsTests.NewTicket("Backup tape");
            using (var request = new WebRequest())
            {
                var model = (TicketsNewActModel)((ViewResult)request.Controller<TicketsController>("Act").Act(Selected(a, b), tActKind.ActKind.Note)).Model;
                model.Subject = "Restored";
                model.Text = "<p>The files are back.</p>";
                model.DatetimeOfCreate = new CustomDateTimeModel { HasValue = true, Date = "yesterday" };
                Assert.IsType<ViewResult>(request.Controller<TicketsController>("Act").Act(model));
            }

            using (var c = new SqlConnection(TestDb.ConnectionString))
                Assert.Equal(0, c.ExecuteScalar<int>("SELECT COUNT(*) FROM tAct WHERE liActHdTicketId IN @ids AND sAct = 'Restored'", new { ids = new[] { a, b } }));
        }

        [Fact]
        public void StateOfTheSelectedTicketsIsChanged()
        {
            int a = TicketJobsTests.NewTicket("Toner"), b = TicketJobsTests.NewTicket("Toner cartridge");
            Post<TicketsEditModel>("Edit", "Toner cartridge", c => c.Edit(Selected(a, b)), m =>
            {
                m.TicketStateEnabled = true;
                m.TicketStateId = Sd.ServiceDesk.WorkedStateId;
            }, (c, m) => c.Edit(m));

            Assert.All(new[] { a, b }, id => Assert.Equal(Sd.ServiceDesk.WorkedStateId, tHdTicket.Get(id).TicketStateId));
        }

        [Fact]
        public void EnabledFieldIsChangedOnTheSelectedTickets()
        {
            int a = TicketJobsTests.NewTicket("Chair"), b = TicketJobsTests.NewTicket("Desk");
            string priority = null;
            Post<TicketsEditModel>("Edit", "Chair", c => c.Edit(Selected(a, b)), m =>
            {
                m.mHdTicketNoticeEnabled = true;
                m.mHdTicketNotice = "Office 12.";
                // The tickets have the default priority: the list's first one is chosen.
                m.sPriorityEnabled = true;
                m.sPriority = priority = m.priorityList.First().Value;
            }, (c, m) => c.Edit(m));

            Assert.All(new[] { a, b }, id => Assert.Equal("Office 12.", tHdTicket.Get(id).mHdTicketNotice));
            Assert.All(new[] { a, b }, id => Assert.Equal(priority, tHdTicket.Get(id).Priority.ToString()));
        }

        [Fact]
        public void EnabledRequesterLeftEmptyIsAskedForBesideRequestedFor()
        {
            int a = TicketJobsTests.NewTicket("Lamp"), b = TicketJobsTests.NewTicket("Lamp bulb");
            using (var request = new WebRequest())
            {
                var model = (TicketsEditModel)((ViewResult)request.Controller<TicketsController>("Edit").Edit(Selected(a, b))).Model;
                model.liHdTicketUserPersonIdEnabled = true;
                model.liHdTicketUserPersonId = null;
                model.UnregisteredUser = false;     // the form has no such field
                model.RequestedForEnabled = true;
                model.RequestedForSuggestionHelper = Sd.ServiceDesk.SolverId;
                var controller = request.Controller<TicketsController>("Edit");
                Assert.IsType<ViewResult>(controller.Edit(model));
                Assert.False(controller.ModelState.IsValidField("liHdTicketUserPersonId"));
            }
        }

        [Fact]
        public void TicketsWithoutAServiceAreEditedWithNoCommonServiceAndANewRequester()
        {
            int a = TicketJobsTests.NewTicket("Scanner"), b = TicketJobsTests.NewTicket("Scanner lid");
            using (var c = new SqlConnection(TestDb.ConnectionString))
                c.Execute("UPDATE tHdTicket SET liHdTicketHdSectionId = 0, liHdTicketSolverPersonId = @AdminId WHERE iHdTicketId IN (@a, @b)", new { a, b, Sd.ServiceDesk.AdminId });   // their solver may edit them
            Post<TicketsEditModel>("Edit", "Scanner lid", c => c.Edit(Selected(a, b)), m =>
            {
                Assert.Equal(-1, m.SectionId);
                m.liHdTicketUserPersonIdEnabled = true;
                m.liHdTicketUserPersonId = Sd.ServiceDesk.AdminId;
                m.UnregisteredUser = false;     // the form has no such field
                m.RequestedForEnabled = true;
                m.RequestedForSuggestionHelper = Sd.ServiceDesk.SolverId;
            }, (c, m) => c.Edit(m));

            Assert.All(new[] { a, b }, id => Assert.Equal(Sd.ServiceDesk.AdminId, tHdTicket.Get(id).liHdTicketUserPersonId));
        }

        [Fact]
        public void RequesterAndCommunicationListsShowOnlyThatPersonsTickets()
        {
            string name = "Monitor" + Guid.NewGuid().ToString("N").Substring(0, 8);   // one word: the filter looks for the words
            TicketJobsTests.NewTicket(name);
            Func<Func<TicketsController, ActionResult>, int> listed = open =>
            {
                using (var request = new WebRequest())
                {
                    // What Global.asax keeps in the session of a desktop browser's request.
                    request.Context.Session["MobileDevice"] = request.Context.Session["OutlookAddin"] = false;
                    return Rows(((TicketsListModel)((ViewResult)open(request.Controller<TicketsController>())).Model).Grid, name);
                }
            };

            Assert.Equal(1, listed(c => c.Index(null)));
            Assert.Equal(1, listed(c => c.RequesterTickets(Sd.ServiceDesk.AdminId)));
            Assert.Equal(0, listed(c => c.RequesterTickets(Sd.ServiceDesk.SolverId)));
            Assert.Equal(1, listed(c => c.Communication(Sd.ServiceDesk.AdminId, null, null)));
            Assert.Equal(0, listed(c => c.Communication(Sd.ServiceDesk.SolverId, null, null)));

            // The list's screen shows its first page through the shared grid partial: the list of a requester whose only ticket this is.
            string only = "Dock" + Guid.NewGuid().ToString("N").Substring(0, 8);
            int ticketId = TicketJobsTests.NewTicket(only), requester;
            using (var connection = new SqlConnection(TestDb.ConnectionString))
            {
                requester = connection.QuerySingle<int>("INSERT INTO tPerson (sPerson) VALUES ('Dock requester'); SELECT CAST(SCOPE_IDENTITY() AS int)");
                connection.Execute("UPDATE tHdTicket SET liHdTicketUserPersonId = @requester WHERE iHdTicketId = @ticketId", new { requester, ticketId });
            }
            using (var request = new WebRequest())
            {
                request.Context.Session["MobileDevice"] = request.Context.Session["OutlookAddin"] = false;
                var controller = request.Controller<TicketsController>("RequesterTickets");
                Assert.Contains(">" + only + "</a>", request.Html(controller, controller.RequesterTickets(requester)));
            }
        }

        [Fact]
        public void RequesterTicketsCommandListsTheTicketsOfItsPerson()
        {
            int requester;
            using (var connection = new SqlConnection(TestDb.ConnectionString))
                requester = connection.QuerySingle<int>("INSERT INTO tPerson (sPerson) VALUES ('Listed requester'); SELECT CAST(SCOPE_IDENTITY() AS int)");
            using (var request = new WebRequest())
            {
                request.Context.Session["MobileDevice"] = request.Context.Session["OutlookAddin"] = false;
                var commands = new CommandsWrapper { SecondSection = { Groups = { CommandGroup.GetPredefinedCommandGroup(CommandGroupPredefined.RequesterTickets, requester) } } };
                Assert.Equal(requester, ((TicketsListModel)((ViewResult)TicketJobsTests.Follow(request.Controller<TicketsController>(), commands, "RequesterTickets")).Model).RequesterId);
            }
        }

        /// <summary>
        /// A callback of the tickets list's grid to the given GridController action, as the grid's script posts it: the
        /// view of the list's page with its columns, a filter on the ticket's name, the page's state of the views.
        /// </summary>
        private static JObject GridCallback(string action, string callback, string ticketName, Dictionary<string, string> data = null)
        {
            using (var request = new WebRequest())
            {
                request.Context.Session["MobileDevice"] = request.Context.Session["OutlookAddin"] = false;
                var grid = ((TicketsListModel)((ViewResult)request.Controller<TicketsController>().Index(null)).Model).Grid;
                var model = new CallbackModel
                {
                    name = grid.GetType().FullName, callback = callback, viewId = grid.ActiveView.ViewId, viewName = grid.ActiveView.Name,
                    filterActive = true, archive = -1, recordsPerSelect = 100,
                    fields = grid.ActiveView.Columns.Select(c => new CallbackModel.Field { id = c.Definition.Id, filter = c.Definition.Id == "sHdTicket" ? ticketName : null }).ToList(),
                    additionalData = new Dictionary<string, string>(data ?? new Dictionary<string, string>()) { ["statestring"] = grid.StateString }
                };
                var controller = request.Controller<GridController>(action);
                var result = action == "CallbackAsync" ? controller.CallbackAsync(model, CancellationToken.None).Result
                    : controller.CallbackForUnreadTicketsCountAsync(model, CancellationToken.None).Result;
                return JObject.Parse(Assert.IsType<ContentResult>(result).Content);
            }
        }

        [Fact]
        public void RowsAskedAgainThroughTheAsynchronousCallbackShowTheirRequester()
        {
            string name = "Plotter" + Guid.NewGuid().ToString("N").Substring(0, 8);
            int ticketId = TicketJobsTests.NewTicket(name);
            var answer = GridCallback("CallbackAsync", CallbackModel.Callbacks.SELECT, name);
            Assert.Equal(1, (int)answer["rowCount"]);
            Assert.Contains("data-key=\"" + ticketId + "\"", (string)answer["html"]);
            Assert.Contains("title=\"Administrator\"", (string)answer["html"]);
        }

        [Fact]
        public void ListsViewCountsItsUnreadTickets()
        {
            int ticketId = TicketJobsTests.NewTicket("Toner" + Guid.NewGuid().ToString("N").Substring(0, 8));
            DbProperty.SD_WebApp_Requests_UnreadTicketsCount_MaxViews = 1;
            try
            {
                // The view's Unread count box: a select that turns the count on.
                var view = (string)GridCallback("CallbackAsync", CallbackModel.Callbacks.SELECT, null,
                    new Dictionary<string, string> { ["__unreadTicketsCountEnabled"] = "true" })["view"]["ViewId"];
                Func<int> unread = () => (int)GridCallback("CallbackForUnreadTicketsCountAsync", "unreadTicketsCount", null)["counts"][view];
                using (var request = new WebRequest())
                    request.Controller<TicketsController>("MarkAsRead").MarkAsRead(Selected(ticketId));
                int read = unread();
                using (var request = new WebRequest())
                    request.Controller<TicketsController>("MarkAsUnread").MarkAsUnread(Selected(ticketId));
                Assert.Equal(read + 1, unread());
            }
            finally
            {
                GridCallback("CallbackAsync", CallbackModel.Callbacks.SELECT, null, new Dictionary<string, string> { ["__unreadTicketsCountEnabled"] = "false" });
                DbProperty.SD_WebApp_Requests_UnreadTicketsCount_MaxViews = 0;
            }
        }

        [Fact]
        public void TicketListInRowsHidesTheStatusBarButNotTheHeader()
        {
            using (var request = new WebRequest())
            {
                // A desktop browser, as Global.asax marks the session.
                request.Context.Session["MobileDevice"] = false;
                request.Context.Session["OutlookAddin"] = false;
                // The person's choice of rows (not tiles) for the list of all tickets: its header is shown.
                const string key = @"Software\ALC\Service Desk\Layout\Console\HdTicketListCtrl_AllRequest_desktop_show_in_compact_mode";
                int personId = PersonPrincipal.CurrentPersonId;
                bool? before = ProfileValue.GetTableDisplayMode(personId, key);
                ProfileValue.SetTableDisplayMode(personId, key, false);
                try
                {
                    var options = Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Common.LayoutHelperModel.GridOptions(request.Controller<TicketsController>("Index").Request);
                    Assert.True(options.hideStateBar);
                    Assert.False(options.hideHeader);
                }
                finally
                {
                    if (before.HasValue) ProfileValue.SetTableDisplayMode(personId, key, before.Value);
                    else ProfileValue.Delete(key, personId);
                }
            }
        }

        [Fact]
        public void AssignDialogSuggestsTheSolversOfTheSelectedTickets()
        {
            int a = TicketJobsTests.NewTicket("Scanner jam"), b = TicketJobsTests.NewTicket("Scanner driver");
            using (var request = new WebRequest())
            {
                var result = request.Controller<TicketsController>("SuggestTicketsSolvers").SuggestTicketsSolvers(System.Threading.CancellationToken.None,
                    new SuggestQueryModel { Type = SuggestQueryModel.Suggestion, Query = "Solv" }, Selected(a, b)).Result;
                var suggested = ((System.Collections.Generic.IEnumerable<SuggestPersonModel>)result.Data).Select(p => p.Id).ToList();
                Assert.Contains(Sd.ServiceDesk.SolverId, suggested);
                Assert.DoesNotContain(Sd.ServiceDesk.AdminId, suggested);
            }
        }

        /// <summary>
        /// The list's divider dragged in a layout (the detail below the list as Person/Display keeps it, the list in
        /// tiles as its grid keeps it): its script posts the size to the action that the divider names, and the next
        /// list opens at that size (another each run); the layout is set back for the other tests.
        /// </summary>
        private static void DividerSizeIsKept(bool below, bool tiles, string action, Func<PersonController, string, ActionResult> post)
        {
            string size = new Random().Next(200, 900).ToString();
            Action<bool, bool> layout = (detailBelow, showTiles) =>
            {
                using (var request = new WebRequest())
                {
                    request.Context.Session["MobileDevice"] = request.Context.Session["OutlookAddin"] = false;
                    CurrentUserSettings.DetailHorizontal.Value = detailBelow;
                    TableViewSettings.UpdateSettings(new CallbackModel { showTiles = showTiles }, new TicketsGrid());
                }
            };
            Func<string> list = () =>
            {
                using (var request = new WebRequest())
                {
                    request.Context.Session["MobileDevice"] = request.Context.Session["OutlookAddin"] = false;
                    var controller = request.Controller<TicketsController>();
                    return request.Html(controller, controller.Index(null));
                }
            };
            layout(below, tiles);
            try
            {
                Assert.Contains("<div class=\"divider\" data-size=\"/Person/" + action + "\">", list());
                using (var request = new WebRequest())
                    Assert.Equal(1, ((JsonResult)post(request.Controller<PersonController>(action), size)).Data);
                Assert.Contains(below ? "<div class=\"detail-pane\" style=\"height: " + size + "px\">" : "<div style=\"width: " + size + "px\">", list());
            }
            finally
            {
                layout(false, false);
            }
        }

        [Fact]
        public void DividerBesideTheListKeepsTheListsWidth()
        {
            DividerSizeIsKept(false, false, "SetTicketDetailGridWidth", (person, size) => person.SetTicketDetailGridWidth(size));
        }

        [Fact]
        public void DividerAboveTheDetailKeepsTheDetailsHeight()
        {
            DividerSizeIsKept(true, false, "SetTicketDetailHeight", (person, size) => person.SetTicketDetailHeight(size));
        }

        [Fact]
        public void DividerBesideTheTilesKeepsTheirWidth()
        {
            DividerSizeIsKept(false, true, "SetTicketDetailTilesWidth", (person, size) => person.SetTicketDetailTilesWidth(size));
        }
    }
}
