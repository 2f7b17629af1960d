using System;
using System.IO;
using System.Linq;
using System.Web.Mvc;
using Dapper;
using Microsoft.Data.SqlClient;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Controllers.SD;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.ViewModels.SD.Ticket;
using Mimerex.Tests.Web;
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

        /// <summary>Opens a form of the ticket and posts it back with the changes.</summary>
        internal static ActionResult Post<TModel>(Func<TicketController, ActionResult> open, Action<TModel> fill, Func<TicketController, TModel, ActionResult> post, string login = "admin")
        {
            using (var request = new WebRequest(login))
            {
                var model = (TModel)((ViewResult)open(request.Controller<TicketController>())).Model;
                fill(model);
                var controller = request.Controller<TicketController>();
                var result = post(controller, model);
                Assert.True(result is RedirectToRouteResult, WebRequest.Errors(controller));
                return result;
            }
        }

        [Fact]
        public void NewTicketFormCreatesTheTicketInTheSectionsFirstState()
        {
            int ticketId = NewTicket("Printer broken");

            var ticket = tHdTicket.Get(ticketId);
            Assert.Equal("Printer broken", ticket.sHdTicket);
            Assert.Equal(ServiceDesk.SectionId, ticket.liHdTicketHdSectionId);
            Assert.Equal(ServiceDesk.SlaId, ticket.liHdTicketSlaId);
            Assert.Equal(ServiceDesk.NewStateId, ticket.TicketStateId);
            Assert.Equal(ServiceDesk.AdminId, ticket.liHdTicketUserPersonId);
        }

        [Fact]
        public void ActOfTheChosenKindIsWrittenToTheTicket()
        {
            int ticketId = NewTicket("Slow network");
            using (var request = new WebRequest())
            {
                var model = (ActNewModel)((ViewResult)request.Controller<ActController>("New")
                    .New(ticketId, null, tActKind.ActKind.PhoneCall, ActNewModel.SendingModes.None, null, null)).Model;
                model.Subject = "Called the user";
                model.Text = "The switch was restarted.";
                var controller = request.Controller<ActController>("New");
                Assert.True(controller.New(model) is RedirectToRouteResult, WebRequest.Errors(controller));
            }

            tAct act;
            using (var c = new SqlConnection(TestDb.ConnectionString))
                act = tAct.Get(c.QuerySingle<int>("SELECT iActId FROM tAct WHERE liActHdTicketId = @ticketId AND sAct = 'Called the user'", new { ticketId }));
            Assert.Equal((int)tActKind.ActKind.PhoneCall, act.liActKindId);
            Assert.Contains("The switch was restarted.", act.ActHtml);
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

            Post<ChangeTicketStateModel>(c => c.ChangeTicketState(ticketId, ServiceDesk.WorkedStateId), m => { }, (c, m) => c.ChangeTicketState(m));

            Assert.Equal(ServiceDesk.WorkedStateId, tHdTicket.Get(ticketId).TicketStateId);
        }

        [Fact]
        public void AssignGivesTheTicketToTheChosenSolver()
        {
            int ticketId = NewTicket("New monitor");

            Post<TicketAssignModel>(c => c.Assign(ticketId), m =>
            {
                m.SolverAssignMode = (int)TicketAssignModel.SolverModeId.Solver;
                m.NewSolverId = ServiceDesk.SolverId;
                m.Message = "Please bring a monitor.";
            }, (c, m) => c.Assign(m));

            Assert.Equal(ServiceDesk.SolverId, tHdTicket.Get(ticketId).liHdTicketSolverPersonId);
        }

        [Fact]
        public void DeadlineIsChanged()
        {
            int ticketId = NewTicket("Backup failed");
            var deadline = new DateTime(2031, 5, 6, 7, 8, 0, DateTimeKind.Utc);

            Post<TicketDeadlineModel>(c => c.Deadline(ticketId), m =>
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

            Post<TicketResolveModel>(c => c.Resolve(ticketId), m => m.Message = "Done.", (c, m) => c.Resolve(m));
            var resolved = tHdTicket.Get(ticketId);
            Assert.Equal(ServiceDesk.ResolvedStateId, resolved.TicketStateId);
            Assert.NotNull(resolved.dHdTicketResolved);

            Post<TicketReopenModel>(c => c.Reopen(ticketId), m => m.Message = "It came back.", (c, m) => c.Reopen(m));
            var reopened = tHdTicket.Get(ticketId);
            Assert.NotEqual(ServiceDesk.ResolvedStateId, reopened.TicketStateId);
            Assert.Null(reopened.dHdTicketResolved);
        }

        [Fact]
        public void EditChangesTheTicketsFields()
        {
            int ticketId = NewTicket("Mouse");

            Post<TicketEditModel>(c => c.Edit(ticketId), m =>
            {
                m.ticketName = "Wireless mouse";
                m.mHdTicketNotice = "Left-handed.";
                // No impact, urgency or priority values are defined here: their lists are empty and the browser posts none.
                m.sImpact = m.sUrgency = m.sPriority = null;
            }, (c, m) => c.Edit(m));

            var ticket = tHdTicket.Get(ticketId);
            Assert.Equal("Wireless mouse", ticket.sHdTicket);
            Assert.Equal("Left-handed.", ticket.mHdTicketNotice);
        }

        [Fact]
        public void MoveToServicePutsTheTicketIntoTheOtherSection()
        {
            int ticketId = NewTicket("Broken keyboard");

            Post<MoveToService>(c => c.MoveToService(ticketId, ServiceDesk.OtherSectionId), m => m.Message = "Hardware.", (c, m) => c.MoveToService(m));

            Assert.Equal(ServiceDesk.OtherSectionId, tHdTicket.Get(ticketId).liHdTicketHdSectionId);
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
        public void ParentIsNotResolvedWhileItsChildIsOpen()
        {
            int parentId = NewTicket("New office"), childId = NewTicket("Desks for the new office");
            int relationId;
            using (var request = new WebRequest())
            {
                var relation = (RelationModel)((PartialViewResult)request.Controller<TicketController>("AddRelation").AddRelation(childId, "Desks")).Model;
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
        public void ApprovalByChosenApproversMovesTheTicketOnItsResult()
        {
            int approvedId = NewTicket("New laptop"), rejectedId = NewTicket("New car");
            foreach (int ticketId in new[] { approvedId, rejectedId })
                Post<TicketStartApprovalModel>(c => c.StartApproval(ticketId), m =>
                {
                    m.StateId = ServiceDesk.ApprovalStateId;
                    m.ApproverIds = ServiceDesk.SolverId.ToString();
                }, (c, m) => c.StartApproval(m));
            Assert.Equal(ServiceDesk.ApprovalStateId, tHdTicket.Get(approvedId).TicketStateId);

            Func<int, int> itemOf = ticketId => API.SD.Approval.GetCurrentApprovalItems(ticketId).Single(i => i.liHdTicketApprovalItemPersonId == ServiceDesk.SolverId).iHdTicketApprovalItemId;
            int approvedItem = itemOf(approvedId), rejectedItem = itemOf(rejectedId);
            Post<TicketApprovalModel>(c => c.Approve(approvedItem), m => m.ApprovalResultTicket = tHdTicketApprovalItem.ApprovalResult.Accepted,
                (c, m) => c.Approve(m), ServiceDesk.SolverLogin);
            Post<TicketApprovalModel>(c => c.Approve(rejectedItem), m => m.ApprovalResultTicket = tHdTicketApprovalItem.ApprovalResult.Rejected,
                (c, m) => c.Approve(m), ServiceDesk.SolverLogin);

            Assert.Equal(ServiceDesk.WorkedStateId, tHdTicket.Get(approvedId).TicketStateId);
            Assert.Equal(ServiceDesk.NewStateId, tHdTicket.Get(rejectedId).TicketStateId);
        }
    }
}
