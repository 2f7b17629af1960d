/*
 * Lets a ticket's requester rate it as satisfied or unsatisfied. The ticket is found either by a
 * numeric route id or by a feedback link id in the request. ConfigControls builds the page: it
 * finds the ticket, sets up a columns control without rights checks, and stores a rating passed in
 * the request unless another person last changed it; otherwise it shows the stored rating. Process
 * takes the posted numeric rating, stores it, updates the columns and sets the ticket to redirect
 * to. A rating is kept as a FeedbackGeneral column value picked by its nOrder (1 for satisfied, 4
 * for unsatisfied), and a changed rating is logged as a ticket change before the ticket row is
 * updated.
 */
using Mimerex.API.SD;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Exceptions;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Attributes;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Custom;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Commands;
using Dapper;
using System;
using System.Linq;
using System.Web;
using System.Web.Mvc;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Controllers.SD
{
    [AllowAnonymous]
    [AccessAuthorize(RequiredModules = AccessAuthorizeAttribute.ModulesCombination.SDandFeedback)]
    public class FeedbackController : CustomPageController
    {
        // The ticket's own link (API.SD.Ticket.GetFeedbackUrl) names the ticket in its path; a feedback mail's link
        // names the ticket's FeedbackLinkId in Id.
        private Models.Database.tHdTicket FeedbackTicket()
        {
            int ticketId;
            // A missing or non-integer route id falls through to the Id parameter lookup.
            return int.TryParse(RouteData.Values["id"] as string, out ticketId) ? Models.Database.tHdTicket.Get(ticketId) : FeedbackModel.GetTicket(Request.Params["Id"]);
        }

        protected override void Process(string bodyText)
        {
            var model = FeedbackTicket();
            // A null ticket and a ticket with id 0 both count as not found.
            if (model == null || model.iHdTicketId == 0)
                throw new ValidationException(string.Empty, Resources.Localization.FeedbackIdError);

            int feedback = 0;
            // The posted number is used as the nOrder of the column value in SetGeneralFeedback; a
            // missing or non-numeric value raises the mandatory-field error.
            if (Int32.TryParse(Request.Form["FeedbackGeneral"], out feedback))
            {
                SetGeneralFeedback(model.iHdTicketId, feedback);
                ((ColumnsControl)Model.FeedbackColumnsControl).UpdateColumns(true);
                RedirectTicketId = model.iHdTicketId;
                return;
            }
            throw new ValidationException(Resources.Localization.FeedbackAreYouSatisfied, Resources.Localization.FieldIsMandatory);
        }

        protected override ActionResult Redirect()
        {
            // Anonymous visitors coming from a mail link go to the confirmation page instead of
            // the base redirect.
            if (User.Identity.IsAuthenticated)
                return base.Redirect();
            return new RedirectResult("~/Feedback/Confirmation");
        }

        public ActionResult Confirmation()
        {
            return View("FeedbackAccepted");
        }

        protected override void ConfigControls()
        {
            var model = FeedbackTicket();
            if (model == null || model.iHdTicketId == 0)
                throw new HttpException(Resources.Localization.FeedbackIdError);

            var lastPersonFilled = GetLastPersonFilled(model.iHdTicketId);
            // A null last person means no one has rated yet, so the rating is not treated as
            // coming from a different person.
            bool personIsDifferent = (PersonPrincipal.CurrentPersonId != lastPersonFilled && lastPersonFilled != null);

            ViewBag.DoNotShowFeedback = null;
            ViewBag.Navigation = CommandsWrapper.SetCommands(CommandsForPage.OnlySubmitSend);

            if (!TicketDetailsModel.ShowFeedback(model.liHdTicketHdSectionId))
                ViewBag.DoNotShowFeedback = Resources.Localization.SectionDoesNotUseFeedback;

            var fColControl = InitControl(typeof(ColumnsControl), "FeedbackColumnsControl");
            ((ColumnsControl)fColControl).ShouldCheckRights = false;
            ((ColumnsControl)fColControl).TicketId = model.iHdTicketId;
            ViewBag.TicketName = model.sHdTicket;
            ViewBag.TicketTag = model.Section.sHdSectionMessageTagPrefix + model.iHdTicketId + model.Section.sHdSectionMessageTagSuffix;
            ViewBag.TicketId = model.iHdTicketId;
            ViewBag.PersonIsDifferent = personIsDifferent;
            ViewBag.FeedbackGeneral = Request.Params["FeedbackGeneral"];
            // The words map to the same nOrder values GetGeneralFeedback reads back. For example,
            // FeedbackGeneral=satisfied from the person who last rated stores 1. Any other word,
            // or a different person, leaves the stored rating and shows it instead.
            if (ViewBag.FeedbackGeneral == "satisfied" && !personIsDifferent)
            {
                SetGeneralFeedback(model.iHdTicketId, 1);
            }
            else if (ViewBag.FeedbackGeneral == "unsatisfied" && !personIsDifferent)
            {
                SetGeneralFeedback(model.iHdTicketId, 4);
            }
            else
                ViewBag.FeedbackGeneral = GetGeneralFeedback(model.iHdTicketId);
        }

        private void SetGeneralFeedback(int ticketId, int value)
        {
            using (ScopeInfo scope = ConnectionScope.Get())
            {
                int actPersonId = PersonPrincipal.CurrentPersonId;
                // Anonymous callers have person id 0, so the change is credited to the host id.
                if (actPersonId == 0)
                    actPersonId = HostModel.GetHostId();

                int? oldValueId = scope.Connection.Query<int?>(@"select FeedbackGeneral from tHdTicket where iHdTicketId = @id", new { id = ticketId }, scope.Transaction).FirstOrDefault();
                var columnId = scope.Connection.Query<int>(@"select iColumnId from tColumn where sColumn = 'FeedbackGeneral'", null, scope.Transaction).FirstOrDefault();
                // When no column value has this nOrder, FirstOrDefault yields 0.
                var newValueId = scope.Connection.Query<int>(@"select iColumnValueId from tColumnValue where liColumnId = @colId and nOrder = @val", new { colId = columnId, val = value }, scope.Transaction).FirstOrDefault();
                // Storing an unchanged rating writes neither a change record nor an update.
                if (oldValueId == newValueId)
                    return;

                // The change record holds the old and new value ids, which GetLastPersonFilled
                // later matches against the ticket's current value.
                Ticket.NewTicketChange(ticketId, actPersonId, "", "", oldValueId, newValueId, columnId);

                var rows = scope.Connection.Execute(@"
                        update tHdTicket set FeedbackGeneral = @valNew where iHdTicketId = @id", new { valNew = newValueId, id = ticketId }, scope.Transaction);

                // No updated row means the ticket id did not exist.
                if (rows == 0)
                    throw new Exception("No value updated! Probably nonexisting ticket id \"" + ticketId.ToString() + "\".");
            }
        }

        private String GetGeneralFeedback(int ticketId)
        {
            int? tmp = null;
            using (ScopeInfo scope = ConnectionScope.Get())
            {
                tmp = scope.Connection.Query<int?>(@"
select tcv.nOrder 
from tColumnValue tcv
join tHdTicket ti on ti.FeedbackGeneral = tcv.iColumnValueId
where ti.iHdTicketId = @id", new { id = ticketId }, scope.Transaction).FirstOrDefault();
            }

            // Any other nOrder, and null when there is no rating, maps to an empty string.
            switch (tmp)
            {
                default: return "";
                case 1: return "satisfied";
                case 4: return "unsatisfied";
            }
        }

        private int? GetLastPersonFilled(int ticketId)
        {
            int? lastPersonFilled;

            using (ScopeInfo scope = ConnectionScope.Get())
            {
                // Takes the newest change whose old or new value equals the ticket's current
                // rating, giving the person who last set it, or null if there is no such change.
                lastPersonFilled = scope.Connection.Query<int?>(@"
                    SELECT TOP 1 PersonId FROM TicketChange TC
                    JOIN tHdTicket T ON T.iHdTicketId=TC.TicketId
                    WHERE TC.TicketId=@ticketId AND T.FeedbackGeneral IN (TC.ValueOldInt, TC.ValueNewInt)
                    ORDER BY TC.id DESC", new { ticketId }, scope.Transaction).FirstOrDefault();
            }
            return lastPersonFilled;
        }
    }
}
