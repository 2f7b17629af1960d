/*
 * Walks the user through the service catalog of sections toward a new ticket, redirecting whenever
 * the catalog leaves only one way forward. Each request builds an HdSectionSet for the requested
 * id and then picks a redirect or the catalog view from its section list and flags.
 */
using System.Linq;
using System.Web.Mvc;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Attributes;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Commands;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Service.SD.Implementation;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Controllers.SD
{
    [AccessAuthorize(RequiredModules = AccessAuthorizeAttribute.ModulesCombination.SD)]
    public class NewTicketController : Infrastructure.Controller
    {
        private TicketTemplateService ticketTemplateService = new TicketTemplateService();
        public NewTicketController() : base(SiteIds.NewTicket, AppIds.SD)
        {
        }

        public ActionResult Index()
        {
            // Passes a null id, the same input that SectionCatalog treats as the catalog root.
            var model = new HdSectionSet(default(int?));
            return View(model);
        }

        public ActionResult SectionCatalog(int? Id)
        {
            ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/service-catalog");

            var model = new HdSectionSet(Id);

            if (!Id.HasValue)
            {
                // Only reached without an id. An empty list goes straight to a new ticket for the
                // set's own section if it has one; otherwise it shows the view without the
                // commands bar.
                if (model.SectionList.ToList().Count == 0)
                {
                    if (model.Section != null)
                        return RedirectToAction("New", "Ticket", new { id = model.Section.iHdSectionId, personId = Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.PersonPrincipal.CurrentPersonId });

                    ViewBag.ShowCommandsBar = false;
                    return View(model);
                }
                else if (model.SectionList.ToList().Count == 1)
                {
                    // A single entry re-enters this action with that entry's id, so the next
                    // request skips this id-less branch.
                    return RedirectToAction("SectionCatalog", "NewTicket", new { id = model.SectionList.ToList()[0].iHdSectionId });
                }
            }

            // On a last section with a target, the request forwards to the target section together
            // with its default ticket template.
            if (model.LastSection && model.actualSection.TargetHdSectionId.HasValue)
            {
                return RedirectToAction("NewFromCatalog", "Ticket", new { SectionId = model.actualSection.TargetHdSectionId, DefaultTemplate = model.actualSection.DefaultTicketTemplateId });
            }

            if (model.LastSection && !model.actualSection.bHdSectionFolder)
            {
                // If Section is null or its new-ticket URL is empty, the requested Id is used;
                // otherwise the set's section id is used. For example, Id 7 with an empty URL
                // gives SectionId 7.
                var sectionId = model.Section == null || (string.IsNullOrEmpty(model.Section.sHdSectionNewHdTicketUrl)) ? Id.Value : model.Section.iHdSectionId;
                return RedirectToAction("NewFromCatalog", "Ticket", new { SectionId = sectionId });
            }

            ViewBag.ShowCommandsBar = false;
            return View(model);
        }

        /// <summary>
        /// Re-renders the posted set unchanged, with the help link.
        /// </summary>
        [HttpPost]
        public ActionResult SectionCatalog(HdSectionSet model)
        {
            ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/service-catalog");
            return View(model);
        }
    }
}
