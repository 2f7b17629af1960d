/*
 * An MVC controller for the ticket-template list page. It renders the list view with its
 * navigation commands and help link, and offers JSON actions to delete, restore and check the use
 * of templates. Each JSON action takes its ids as one string that GetIntListFromString parses into
 * integers. Delete and Restore call static methods on TicketTemplatesModel, while the usage check
 * goes through the injected repository.
 */
using System;
using System.Linq;
using System.Web.Mvc;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Commands;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Repository.SD;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Controllers
{
    [AccessAuthorize(Roles = "SolverTeam", RequiredModules = AccessAuthorizeAttribute.ModulesCombination.SD)]
    public class TicketTemplatesController : Infrastructure.Controller
    {
        private readonly ITicketTemplateRepository ticketTemplateRepository;
        public TicketTemplatesController(ITicketTemplateRepository ticketTemplateRepository)
            :base(SiteIds.TicketTemplates, AppIds.SD)
        {
            this.ticketTemplateRepository = ticketTemplateRepository;
        }

        public ActionResult Index(int objectId = 0)
        {
            // Only a positive objectId selects that object: objectId 5 builds
            // TicketTemplatesModel(5), while 0 or a negative value builds the default model.
            var model = objectId > 0 ? new TicketTemplatesModel(objectId) : new TicketTemplatesModel();

            ViewBag.Navigation = CommandsWrapper.SetCommands(CommandsForPage.TicketTemplates);
            ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/ticket-templates");
            return View(model);
        }


        public JsonResult Delete(string ids)
        {
            var result = TicketTemplatesModel.Delete(ids.GetIntListFromString());

            // The model's delete result goes back to the client as it is.
            return Json(result);
        }

        public JsonResult Restore(string ids)
        {
            TicketTemplatesModel.Restore(ids.GetIntListFromString());
            // Answers true whatever Restore did.
            return Json(true);
        }

        public JsonResult AreUsedByAnyRelatedTicketRule(string ids)
        {
            var ticketTempIds = ids.GetIntListFromString();
            var templatesUsedFromRelatedTicketRules = ticketTemplateRepository.GetAllRelatedTicketRulesForTemplates(ticketTempIds);
            
            // True as soon as one related ticket rule refers to any of the given templates.
            var usedByAnyRelatedTicketRule = templatesUsedFromRelatedTicketRules.Any();

            return Json(usedByAnyRelatedTicketRule);
        }
    }
}
