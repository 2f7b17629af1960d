/*
 * Serves the admin page for processes and a lookup endpoint that turns search text or id lists
 * into id/name pairs for suggestion widgets. Index only sets navigation and help data and renders
 * an empty ProcessesModel. SuggestAll creates a new ProcessService for each call. It either
 * searches by text or resolves ids, and it maps each TicketType to its id and its _TicketType
 * name. Any other request type ends in an HTTP 500.
 */
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Attributes;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Commands;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Processes;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.ReceivedMessageRules;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Service.SD;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Service.SD.Implementation;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Mvc;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Controllers.Admin
{
    [AccessAuthorize(Roles = "Administrator,SectionAdmin,SettingsManager", RequiredModules = AccessAuthorizeAttribute.ModulesCombination.SD)]
    public class ProcessesController : Infrastructure.Controller
    {
        public ProcessesController() : base(SiteIds.Processes, AppIds.Admin)
        {
        }

        public ActionResult Index(int id = 0)
        {
            ViewBag.Navigation = CommandsWrapper.SetCommands(CommandsForPage.ProcessesIndex, id, true);

            ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/administration/service-desk/process");

            return View(new ProcessesModel());
        }

        /// <summary>
        /// Suppresses authorization filters declared on the controller or globally, so the role
        /// check above does not gate this lookup.
        /// </summary>
        [OverrideAuthorization]
        public JsonResult SuggestAll(SuggestQueryModel model)
        {
            ProcessService processService = new ProcessService();
            if (model.Type == "suggestion")
            {
                var suggestions = processService.FindProcesses(model.Query).Select(o => new { id = o.id, name = o._TicketType });
                return Json(suggestions);
            }
            if (model.Type == "value")
            {
                var list = new List<object>();
                string strValue = model.Query;
                if (!String.IsNullOrEmpty(strValue))
                {
                    // Only the first character of Delimiter is used as the separator. For Query
                    // "3,x,0,7" with Delimiter ",", only 3 and 7 are looked up: "x" fails parsing
                    // and 0 fails the positive check.
                    string[] ids = strValue.Split(model.Delimiter[0]);
                    foreach (string id in ids)
                    {
                        int parseId = 0;
                        if (Int32.TryParse(id, out parseId) && parseId > 0)
                        {
                            TicketType singleValue = processService.GetById(parseId);
                            list.Add(new { id = singleValue.id, name = singleValue._TicketType });
                        }
                    }
                }
                return Json(list);
            }
            // Reached when Type is neither "suggestion" nor "value", null included.
            throw new System.Web.HttpException(500, "");
        }
    }
}
