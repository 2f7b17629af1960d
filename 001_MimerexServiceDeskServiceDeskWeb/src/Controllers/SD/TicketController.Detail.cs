/*
 * Serves the parts of a ticket's detail page as partial views: the command bar, the header and the
 * tab content. Each action first checks that the current person may read the ticket, then loads
 * the ticket model and settles which tab is active. When no tab is given, each action falls back
 * to the tab in ViewBag and then to "communication". The header and content actions write the
 * chosen tab back into ViewBag. The content action also marks the ticket as read and, for three
 * tabs, adds performance headers to the response.
 */
using Mimerex.API.Common;
using Mimerex.API.SD;
using static Mimerex.API.SD.Act;
using Mimerex.Global.Performance.Models;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Attributes;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Custom;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Commands;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.SD.Ticket.Detail;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;
using System.Collections.Generic;
using System.Net;
using System.Web.Mvc;
using System.Web;
using System.Net.Http;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Controllers.SD
{
    [AccessAuthorize(RequiredModules = AccessAuthorizeAttribute.ModulesCombination.SD)]
    public partial class TicketController : Infrastructure.Controller
    {
        [HttpGet]
        [ActionSessionState(System.Web.SessionState.SessionStateBehavior.ReadOnly)]
        public ActionResult GetDetailCommands(int ticketId, string tab, bool openInPopup)
        {
            // A person who may not read the ticket gets a bare 403 instead of the command bar.
            if (!PersonRights.CanReadTicket(PersonPrincipal.CurrentPersonId, ticketId))
                return new HttpStatusCodeResult(HttpStatusCode.Forbidden);

            CommandsWrapper commandsWrapper;
            TicketDetailsModel model = TicketDetailsModel.Get(ticketId);

            TicketHeaderDetailModel detailHeaderModel = new TicketHeaderDetailModel();
            // LoadHeader runs before the fallback, so its ActiveTab replaces the requested tab and
            // decides which commands are built.
            detailHeaderModel.LoadHeader(model, tab, 1);

            tab = detailHeaderModel.ActiveTab;
            
            // Example: if ActiveTab is empty and ViewBag holds no tab, tab becomes "communication"
            // and reaches the final else branch.
            if (string.IsNullOrEmpty(tab))
            {
                if (string.IsNullOrEmpty(ViewBag.Tab)) tab = "communication";
                else tab = ViewBag.Tab;
            }

            // Only these three tabs use tab-specific command sets keyed by ticket id. Any other
            // value, including "communication", uses the ticket-index set built from the whole
            // model.
            if (tab == "relations")
                commandsWrapper = CommandsWrapper.SetCommands(CommandsForPage.TicketIndexRelationsTab, ticketId, new TicketIndexHelper(openInPopup));
            else if (tab == "objects")
                commandsWrapper = CommandsWrapper.SetCommands(CommandsForPage.TicketsIndexObjectsTab, ticketId, new TicketIndexHelper(openInPopup));
            else if (tab == "approvals")
                commandsWrapper = CommandsWrapper.SetCommands(CommandsForPage.TicketsIndexApprovalsTab, ticketId, new TicketIndexHelper(openInPopup));
            else
                commandsWrapper = CommandsWrapper.SetCommands(CommandsForPage.TicketIndex, model, openInPopup);
            return PartialView("~/Views/Shared/Commands/_Commands.cshtml", commandsWrapper);
        }

        [HttpGet]
        [ActionSessionState(System.Web.SessionState.SessionStateBehavior.ReadOnly)]
        public ActionResult GetDetailHeader(int ticketId, string tab, TicketLogMode logMode = TicketLogMode.None, bool showMessageToRequester = false)
        {
            if (!PersonRights.CanReadTicket(PersonPrincipal.CurrentPersonId, ticketId))
                return new HttpStatusCodeResult(HttpStatusCode.Forbidden);

            TicketHeaderDetailModel detailHeaderModel = new TicketHeaderDetailModel();
            TicketDetailsModel model = TicketDetailsModel.Get(ticketId);

            model.LogMode = logMode;
            model.ShowFirstTimeNotificationForRequester = showMessageToRequester;
            // The notification lookup runs only when the requester message is to be shown;
            // otherwise it is skipped.
            if(model.ShowFirstTimeNotificationForRequester)
                model.UserCreateTicketNotificationWasSent = tHdTicket.IsUserNotificationPurchaser(model.iHdTicketId, "bHdSectionPersonNotifyUserOnHdTicketCreated");

            if (string.IsNullOrEmpty(tab))
            {
                if (string.IsNullOrEmpty(ViewBag.Tab)) tab = "communication";
                else tab = ViewBag.Tab;
            }

            // Storing the resolved tab lets later code in this request read the same value.
            ViewBag.Tab = tab;

            // Unlike GetDetailCommands, the header is loaded after the fallback, so it always
            // receives a nonempty tab.
            detailHeaderModel.LoadHeader(model, tab, 1);
            return PartialView("~/Views/Shared/Detail/_DetailHeader.cshtml", detailHeaderModel);
        }

        [HttpGet]
        [ActionSessionState(System.Web.SessionState.SessionStateBehavior.ReadOnly)]
        public ActionResult GetDetailContent(
            int id,
            string tab,
            TicketLogMode logMode = TicketLogMode.None,
            string searchedText = "",
            bool newPage = false)
        {
            if (!PersonRights.CanReadTicket(PersonPrincipal.CurrentPersonId, id))
            {
                // Ajax callers get an inline access-denied fragment to place in the page. Other
                // requests raise a 403 exception whose text includes the ticket id.
                if (IsAjaxRequest)
                    return Content(@"<div class=""detail-no-content"">" + Localization.AccessDeniedToViewTicket + @"</div>");
                else
                    throw new CustomHttpException(HttpStatusCode.Forbidden, string.Format(Localization.AccessDeniedText, id));
            }

            // This runs before the fallback, so a request with an empty tab records no performance
            // headers even though "communication" is then rendered.
            SetUpPerformanceMeasurement(id, tab);

            TicketDetailContentModel detailContentModel = new TicketDetailContentModel();
            TicketDetailsModel model = TicketDetailsModel.Get(id);

            model.LogMode = logMode;

            if (string.IsNullOrEmpty(tab))
            {
                if (string.IsNullOrEmpty(ViewBag.Tab)) tab = "communication";
                else tab = ViewBag.Tab;
            }

            ViewBag.Tab = tab;

            // The ticket is marked read on every content request that passes the access check,
            // before the content is built.
            API.Internal.Ticket.MarkAsRead(id);
            detailContentModel.LoadDetail(model, tab, newPage);
            // The view path comes from the loaded tab detail, so the tab decides which partial
            // renders.
            return PartialView(detailContentModel.TabDetail.Path, detailContentModel.TabDetail);
        }

        private void SetUpPerformanceMeasurement(int id, string tab)
        {
            // Tabs other than the three below stay WebAppNone and add no headers; "approvals" is
            // one example.
            AppOperation.OperationType operationType = AppOperation.OperationType.WebAppNone;
            if (tab == "communication")
            {
                operationType = AppOperation.OperationType.WebAppGetDetailOnTicket_Communication;
            }
            else if (tab == "relations")
            {
                operationType = AppOperation.OperationType.WebAppGetDetailOnTicket_Relations;
            }
            else if (tab == "objects")
            {
                operationType = AppOperation.OperationType.WebAppGetDetailOnTicket_Objects;
            }

            if (operationType != AppOperation.OperationType.WebAppNone){
                // The ticket id is attached as operation data under the name "TicketId".
                PerformanceHelper.AddPerformanceHeaders(Response, operationType , new List<AppOperationData>() { new AppOperationData("TicketId", id) }, this);
            }
        }

    }
}
