/*
 * Serves the ticket detail pages and the command bars and menus those pages load. The GET Index
 * builds a TicketDetailModel and falls back to a merged ticket when that fails. It then checks
 * read rights, picks the active tab and may redirect to the section's custom workflow before
 * rendering the full or partial detail view. The POST Index returns only the log list for one
 * ticket. The command actions drop the controller's module requirement and turn either an enum
 * name or a protected JSON string into a CommandsWrapper that a shared partial view renders.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Web;
using System.Web.Mvc;
using System.Web.SessionState;
using Mimerex.API;
using Mimerex.API.Common;
using static Mimerex.API.SD.Act;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Attributes;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Custom;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Commands;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.SD.Ticket.Detail;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Service.SD;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Service.SD.Implementation;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using Newtonsoft.Json;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Controllers.SD
{
    [AccessAuthorize(RequiredModules = AccessAuthorizeAttribute.ModulesCombination.SD)]
    public partial class TicketController : Infrastructure.Controller
    {
        private readonly ITicketService ticketService = new TicketService();
        private readonly ITicketTemplateService ticketTemplateService = new TicketTemplateService();

        /// <summary>
        /// Ties the controller to the Tickets site and the SD application through the base
        /// constructor.
        /// </summary>
        public TicketController()
            : base(SiteIds.Tickets, AppIds.SD) { }

        /// <summary>
        /// Renders the ticket detail page with session marked read-only. With no id, the model is
        /// built without a ticket, and both the rights check and the custom-workflow redirect are
        /// skipped.
        /// </summary>
        [ActionSessionState(SessionStateBehavior.ReadOnly)]
        public ActionResult Index(int? id, string tab, int useCustomWorkflow = 1, TicketLogMode logMode = TicketLogMode.All, string searchedText = "")
        {
            TicketDetailModel detailModel;
            try
            {
                // A failure to build the model for this id is reported as
                // InvalidOperationException, which the catch below treats as a missing or merged
                // ticket.
                detailModel = new TicketDetailModel(id, tab, logMode);
            }
            catch (InvalidOperationException)
            {
                // A merged ticket yields the id it was merged into, and zero means no merge, so
                // the request ends as 404. Example: id 120 merged into 98 redirects to Index with
                // id 98.
                int mergedTicketId = tHdTicket.GetMergedId(id.Value);
                if (mergedTicketId != 0)
                {
                    return RedirectToAction("Index", "Ticket", new { id = mergedTicketId });
                }

                throw new CustomHttpException(HttpStatusCode.NotFound, string.Format(Localization.TicketDoesntExistsText, id));
            }

            // Rights are checked only after the model loads, so a missing ticket answers 404
            // before any 403 is possible.
            if (id.HasValue && !PersonRights.CanReadTicket(PersonPrincipal.CurrentPersonId, id.Value))
                throw new CustomHttpException(HttpStatusCode.Forbidden, string.Format(Localization.AccessDeniedText, id.Value));

            ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/requests/request");
            // The flag comes from an earlier request through TempData, and an absent entry counts
            // as false.
            detailModel.ShowFirstTimeNotificationForRequester = (bool)(TempData["ShowFirstTimeNotificationForRequester"] ?? false);

            // Tab precedence is the tab parameter first, then a tab already set on ViewBag, then
            // communication as the default.
            if (string.IsNullOrEmpty(tab))
            {
                if (!string.IsNullOrEmpty(ViewBag.Tab))
                {
                    tab = (string)ViewBag.Tab;
                }
                else
                {
                    tab = "communication";
                }
            }
            ViewBag.Tab = tab;

            if (id.HasValue)
            {
                TicketDetailsModel ticket = TicketDetailsModel.Get(id.Value);
                // useCustomWorkflow defaults to 1. Any other value keeps the standard page even
                // when the section defines a custom workflow URL.
                if (useCustomWorkflow == 1)
                {
                    if (ticket.Section.sHdSectionHdTicketCustomWorkflowUrl != null)
                    {
                        string url = "";
                        // With a DisplayMode parameter, Url.Static builds the URL and carries
                        // DisplayMode along as a route value. Otherwise Url.Content resolves the
                        // path as it stands.
                        if (Request.Params["DisplayMode"] != null)
                        {
                            url = Url.Static(ticket.Section.sHdSectionHdTicketCustomWorkflowUrl, new { DisplayMode = Request.Params["DisplayMode"] });
                        }
                        else
                        {
                            url = Url.Content(ticket.Section.sHdSectionHdTicketCustomWorkflowUrl);
                        }

                        // The URL is used as a format string, so a {0} placeholder receives the
                        // ticket id. For example, a template ending in id={0} becomes id=42 for
                        // ticket 42.
                        return new RedirectResult(string.Format(url, id));
                    }
                }
            }

            if (!string.IsNullOrEmpty(searchedText))
            {
                ViewBag.SearchedText = searchedText;
            }

            // Ajax requests get only the detail partial, and other requests get the full page.
            if (IsAjaxRequest)
            {
                return PartialView("~/Views/Shared/Detail/_Detail.cshtml", detailModel);
            }
            else
            {
                return View("~/Views/Shared/Detail/Index.cshtml", detailModel);
            }
        }

        /// <summary>
        /// Returns just the log list partial for one ticket. Unlike GET Index, rights are checked
        /// before loading, and a null model means 404.
        /// </summary>
        [HttpPost]
        public ActionResult Index(int id, bool modal = false, TicketLogMode logMode = TicketLogMode.All, string query = null)
        {
            if (!PersonRights.CanReadTicket(PersonPrincipal.CurrentPersonId, id))
                throw new CustomHttpException(HttpStatusCode.Forbidden, string.Format(Localization.AccessDeniedText, id));

            ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/requests/request");
            TicketDetailsModel ticketModel = TicketDetailsModel.Get(id);
            if (ticketModel == null)
                throw new CustomHttpException(HttpStatusCode.NotFound, string.Format(Localization.TicketDoesntExistsText, id));

            ticketModel.LogMode = logMode;
            // The tab is always logCommunication for this partial, whatever the request holds.
            ViewBag.Tab = "logCommunication";
            ViewBag.OnlyRequesterOrRequestParticipant = PersonPrincipal.Current.LocalIdentity.Details.IsOnlyTicketRequesterOrRequestParticipant(ticketModel.iHdTicketId);
            // logMode, set on the model above, and the query text decide what the log model lists.
            TicketLogModel ticketLog = new TicketLogModel(ticketModel, HttpContext, query);

            return PartialView("_TicketLogList", ticketLog);
        }

        /// <summary>
        /// OverrideAuthorization together with the attribute below replaces the class-level SD
        /// module requirement with ModulesCombination.None for this action.
        /// </summary>
        [OverrideAuthorization]
        [AccessAuthorize(RequiredModules = AccessAuthorizeAttribute.ModulesCombination.None)]
        [HttpPost]
        [ActionSessionState(SessionStateBehavior.ReadOnly)]
        public ActionResult GetCommands(string type, string param1 = "", string param2 = "")
        {
            if (String.IsNullOrEmpty(type))
            {
                // An empty type maps to the Empty page command set. A type that names no
                // CommandsForPage member makes Enum.Parse throw ArgumentException.
                return PartialView("~/Views/Shared/Commands/_Commands.cshtml", CommandsWrapper.SetCommands((CommandsForPage)Enum.Parse(typeof(CommandsForPage), "Empty"), param1, param2));
            }
            else
            {
                return PartialView("~/Views/Shared/Commands/_Commands.cshtml", CommandsWrapper.SetCommands((CommandsForPage)Enum.Parse(typeof(CommandsForPage), type), param1, param2));
            }
        }

        [OverrideAuthorization]
        [AccessAuthorize(RequiredModules = AccessAuthorizeAttribute.ModulesCombination.None)]
        [HttpPost]
        [ActionSessionState(SessionStateBehavior.ReadOnly)]
        public ActionResult GetDetailCommands(string commands = "", Dictionary<string, string> additionalParameters = null)
        {
            // With no commands, an empty wrapper is rendered.
            if (string.IsNullOrEmpty(commands))
            {
                return PartialView("~/Views/Shared/Commands/_DetailCommands.cshtml", new CommandsWrapper());
            }
            else
            {
                // The string is first unprotected by SecureHelper and then deserialized. Type
                // names inside the JSON select which concrete objects are created. The posted
                // dictionary then replaces AdditionalParameters, even when it is null.
                CommandsWrapper cmd = JsonConvert.DeserializeObject<CommandsWrapper>(SecureHelper.UnprotectString(commands), new JsonSerializerSettings { TypeNameHandling = TypeNameHandling.Objects });
                cmd.AdditionalParameters = additionalParameters;

                return PartialView("~/Views/Shared/Commands/_DetailCommands.cshtml", cmd);
            }
        }

        [OverrideAuthorization]
        [AccessAuthorize(RequiredModules = AccessAuthorizeAttribute.ModulesCombination.None)]
        [HttpPost]
        public ActionResult GetContextMenu(string commands = "", Dictionary<string, string> additionalParameters = null)
        {
            if (string.IsNullOrEmpty(commands))
            {
                return PartialView("~/Views/Shared/Commands/_ContextMenu.cshtml", new CommandsWrapper());
            }
            else
            {
                // Uses the same decoding as GetDetailCommands but renders a context menu. Session
                // state is not marked read-only for this action.
                CommandsWrapper cmd = JsonConvert.DeserializeObject<CommandsWrapper>(SecureHelper.UnprotectString(commands), new JsonSerializerSettings { TypeNameHandling = TypeNameHandling.Objects });
                cmd.AdditionalParameters = additionalParameters;

                return PartialView("~/Views/Shared/Commands/_ContextMenu.cshtml", cmd);
            }
        }

        [OverrideAuthorization]
        [AccessAuthorize(RequiredModules = AccessAuthorizeAttribute.ModulesCombination.None)]
        [HttpPost]
        public ActionResult GetCommand(string type, string param1 = "", string param2 = "")
        {
            // An empty type renders an empty button group through the general commands view.
            // Otherwise one predefined group is parsed from its CommandGroupPredefined name and
            // rendered with the normal group view.
            if (String.IsNullOrEmpty(type))
            {
                return PartialView("~/Views/Shared/Commands/_Commands.cshtml", CommandsWrapper.EmptyButtonGroup());
            }
            else
            {
                return PartialView("~/Views/Shared/Commands/_NormalGroup.cshtml", CommandsWrapper.SetCommand((CommandGroupPredefined)Enum.Parse(typeof(CommandGroupPredefined), type), param1, param2));
            }
        }
    }
}
