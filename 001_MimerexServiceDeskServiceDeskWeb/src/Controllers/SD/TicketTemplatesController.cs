/*
 * Lists ticket templates for users in the SolverTeam role and handles bulk delete, restore and a
 * usage check. Those three actions take a comma-separated id string, turn it into ints with
 * ToIntList, and answer with JSON. Delete returns whatever TicketTemplatesModel.Delete reports,
 * while Restore answers true after restoring.
 */
using Mimerex.API.Utils;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Attributes;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Commands;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Repository.SD;
using System.Linq;
using System.Web.Mvc;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Controllers.SD
{
    [AccessAuthorize(Roles = "SolverTeam", RequiredModules = AccessAuthorizeAttribute.ModulesCombination.SD)]
    public class TicketTemplatesController : Infrastructure.Controller
    {
        private readonly ITicketTemplateRepository ticketTemplateRepository;
        public TicketTemplatesController(ITicketTemplateRepository ticketTemplateRepository) : base(SiteIds.TicketTemplates, AppIds.SD)
        {
            this.ticketTemplateRepository = ticketTemplateRepository;
        }

        public ActionResult Index(int objectId = 0)
        {
            // The default objectId of 0, or any negative id, builds the parameterless model. Only
            // a positive id reaches the id constructor.
            var model = objectId <= 0 ? new TicketTemplatesModel() : new TicketTemplatesModel(objectId);
            ViewBag.Navigation = CommandsWrapper.SetCommands(CommandsForPage.TicketTemplates);
            ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/ticket-templates");
            return View(model);
        }

        [HttpPost]
        public JsonResult Delete(string ids)
        {
            var result = TicketTemplatesModel.Delete(ids.ToIntList(','));
            return Json(result);
        }
        [HttpPost]
        public JsonResult Restore(string ids)
        {
            TicketTemplatesModel.Restore(ids.ToIntList(','));
            return Json(true);
        }

        /// <summary>
        /// Answers true if at least one ticket rule is related to any of the listed template ids,
        /// and false otherwise.
        /// </summary>
        public JsonResult AreUsedByAnyRelatedTicketRule(string ids)
        {
            var templateIds = ids.ToIntList(',');
            var result = ticketTemplateRepository.GetAllRelatedTicketRulesForTemplates(templateIds).Any();
            return Json(result);
        }
    }
}
