/*
 * Serves the three partial views of a ticket's detail page: its command bar, its header and the
 * content of one tab. Each action is a GET with read-only session state that first checks whether
 * the current person may read the ticket, then loads the ticket through TicketDetailsModel.Get.
 * Each action resolves which tab is active and tags the response with performance headers carrying
 * the ticket id. Only the content action writes anything, a history entry for the viewing person.
 */
using System.Net;
using System.IO;
using System.Web.Mvc;
using System.Collections.Generic;
using Mimerex.API.Common;
using Mimerex.API.Common.Dal;
using Mimerex.API.Licence;
using Mimerex.API.WF;
using static Mimerex.API.SD.Act;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Commands;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.Global.Performance.Models;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Custom;
using System.Web.Configuration;
using System.Linq;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.SD.Ticket.Detail;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Controllers
{
    public partial class TicketController : Infrastructure.Controller
    {
        [HttpGet]
        [ActionSessionState(System.Web.SessionState.SessionStateBehavior.ReadOnly)]
        public ActionResult GetDetailCommands(int ticketId, string tab, bool openInPopup)
        {
            // The rights check comes before any loading, so a refused caller gets a 403 naming the
            // ticket id and no ticket data is read.
            if (!PersonRights.CanReadTicket(PersonPrincipal.CurrentPersonId, ticketId))
                throw new CustomHttpException(HttpStatusCode.Forbidden, string.Format(Localization.AccessDeniedText, ticketId));

            List<AppOperationData> performanceData = new List<AppOperationData>() { new AppOperationData("TicketId", ticketId), new AppOperationData("Tab", tab) };
            PerformanceHelper.AddPerformanceHeaders(Response, AppOperation.OperationType.SetPageTicketDetailCommands, performanceData, this);

            CommandsWrapper commands;

            TicketDetailsModel ticket = TicketDetailsModel.Get(ticketId);

            var headerDetailModel = new TicketHeaderDetailModel();
            // The header model is loaded so that its ActiveTab can replace the requested tab; the
            // fallback below only applies when that comes back empty.
            headerDetailModel.LoadHeader(ticket, tab, 1);

            // when tab is empty, try to load it from ViewBag
            tab = headerDetailModel.ActiveTab;
            if (string.IsNullOrEmpty(tab))
            {
                if (string.IsNullOrEmpty(ViewBag.Tab))
                    tab = "communication";
                else
                    tab = ViewBag.Tab;
            }

            // The relations, objects and approvals tabs get tab-specific command sets built from
            // the ticket id. Any other tab, for example "communication" or "history", gets the
            // detail commands built from the loaded ticket. In a console session the console
            // commands are OR-ed in as extra flags.
            if (tab == "relations")
                commands = CommandsWrapper.SetCommands(CommandsForPage.TicketIndexRelationsTab, ticketId, new TicketIndexHelper(openInPopup));
            else if (tab == "objects")
                commands = CommandsWrapper.SetCommands(CommandsForPage.TicketsIndexObjectsTab, ticketId, new TicketIndexHelper(openInPopup));
            else if (tab == "approvals")
                commands = CommandsWrapper.SetCommands(CommandsForPage.TicketsIndexApprovalsTab, ticketId, new TicketIndexHelper(openInPopup));
            else
                commands = CommandsWrapper.SetCommands(SessionParameters.IsConsole ? CommandsForPage.TicketDetail | CommandsForPage.TicketDetailConsole : CommandsForPage.TicketDetail, ticket, openInPopup);

            // The same shared commands view renders every command set, whichever branch built it.
            return PartialView("~/Views/Shared/Commands/_Commands.cshtml", commands);
        }

        [HttpGet]
        [ActionSessionState(System.Web.SessionState.SessionStateBehavior.ReadOnly)]
        public ActionResult GetDetailHeader(int ticketId, string tab, TicketLogMode logMode = TicketLogMode.Communication, bool showMessageToRequester = false)
        {
            // Same 403 check as the commands action, before any header data is loaded.
            if (!PersonRights.CanReadTicket(PersonPrincipal.CurrentPersonId, ticketId))
                throw new CustomHttpException(HttpStatusCode.Forbidden, string.Format(Localization.AccessDeniedText, ticketId));

            List<AppOperationData> performanceData = new List<AppOperationData>() { new AppOperationData("TicketId", ticketId) };
            PerformanceHelper.AddPerformanceHeaders(Response, AppOperation.OperationType.SetPageTicketDetailHeader, performanceData, this);

            var headerDetailModel = new TicketHeaderDetailModel();

            TicketDetailsModel ticket = TicketDetailsModel.Get(ticketId);
            ticket.LogMode = logMode;

            // The requester-notification flag is copied from the argument, and the database lookup
            // below runs only when it is true.
            ticket.ShowFirstTimeNotificationForRequester = showMessageToRequester;
            if (ticket.ShowFirstTimeNotificationForRequester)
            {
                // Fills whether the creation notification applies, using a lookup keyed by the
                // ticket id and that setting column name.
                ticket.UserCreateTicketNotificationWasSent = Models.Database.tHdTicket.IsUserNotificationPurchaser(ticket.iHdTicketId, "bHdSectionPersonNotifyUserOnHdTicketCreated");
            }

            // when tab is empty, try to load it from ViewBag
            if (string.IsNullOrEmpty(tab))
            {
                if (string.IsNullOrEmpty(ViewBag.Tab))
                    tab = "communication";
                else
                    tab = ViewBag.Tab;
            }

            // Stores the resolved tab back in ViewBag so the rendered header view sees the same
            // tab that was used to load it.
            ViewBag.Tab = tab;

            headerDetailModel.LoadHeader(ticket, tab, 1);

            return PartialView("~/Views/Shared/Detail/_DetailHeader.cshtml", headerDetailModel);
        }

        [HttpGet]
        [ActionSessionState(System.Web.SessionState.SessionStateBehavior.ReadOnly)]
        public ActionResult GetDetailContent(int id, string tab, TicketLogMode logMode = TicketLogMode.Communication, string searchedText = "", bool newPage = false)
        {
            if (!PersonRights.CanReadTicket(PersonPrincipal.CurrentPersonId, id))
            {
                // AJAX callers get a plain HTML fragment with the access-denied text instead of an
                // error status, so the page region shows the message. Other requests get a 403.
                if (IsAjaxRequest)
                {
                    return Content("<div class=\"detail-no-content\">" + Localization.AccessDeniedToViewTicket + "</div>");
                }
                throw new CustomHttpException(HttpStatusCode.Forbidden, string.Format(Localization.AccessDeniedText, id));
            }

            // Runs before the empty-tab fallback, so a request with no tab adds no performance
            // headers even though it later renders "communication".
            SetUpPerformanceMeasurement(id, tab);
            var ticketDetailContentModel = new TicketDetailContentModel();

            TicketDetailsModel ticket = TicketDetailsModel.Get(id);
            ticket.LogMode = logMode;

            // when tab is empty, try to load it from ViewBag
            if (string.IsNullOrEmpty(tab))
            {
                if (string.IsNullOrEmpty(ViewBag.Tab))
                    tab = "communication";
                else
                    tab = ViewBag.Tab;
            }

            ViewBag.Tab = tab;

            // The view is recorded in the person's ticket history only after the rights check has
            // passed.
            Models.Database.PersonTicketDisplay.SaveHistoryItem(id, PersonPrincipal.CurrentPersonId);

            ticketDetailContentModel.LoadDetail(ticket, tab, newPage);

            // The partial view path comes from the tab detail model, so each tab chooses its own
            // view.
            return PartialView(ticketDetailContentModel.TabDetail.Path, ticketDetailContentModel.TabDetail);
        }

        /// <summary>
        /// Maps a tab name to its operation type. Only communication, relations and objects are
        /// measured; any other tab, such as "approvals", stays NotUsed and no headers are added.
        /// </summary>
        void SetUpPerformanceMeasurement(int id, string tab)
        {
            var ot = AppOperation.OperationType.NotUsed;
            if (tab == "communication")
            {
                ot = AppOperation.OperationType.SetPageTicketDetailCommunicationTab;
            }
            else if (tab == "relations")
            {
                ot = AppOperation.OperationType.SetPageTicketDetailRelationsTab;
            }
            else if (tab == "objects")
            {
                ot = AppOperation.OperationType.SetPageTicketDetailObjectTab;
            }
            if (ot != AppOperation.OperationType.NotUsed)
            {
                PerformanceHelper.AddPerformanceHeaders(Response, ot, new List<AppOperationData>() { new AppOperationData("TicketId", id) }, this);
            }
        }
    }
}
