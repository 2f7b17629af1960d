/*
 * Serves the organizations administration page to users holding any of the three listed roles
 * under the SDorAM module rule. Index fills the view bag with navigation commands and a help link,
 * then renders the view with a new model.
 */
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Attributes;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Commands;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Organizations;
using System.Web.Mvc;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Controllers.Admin
{
    [AccessAuthorize(Roles = "Administrator, SettingsManager, ContactManager", RequiredModules = AccessAuthorizeAttribute.ModulesCombination.SDorAM)]
    public class OrganizationsController : Infrastructure.Controller
    {
        /// <summary>
        /// The base constructor receives this page's site id and the Admin application id.
        /// </summary>
        public OrganizationsController() : base(Models.SiteIds.Organizations, Models.AppIds.Admin) { }

        // GET: Organizations
        public ActionResult Index(int id = 0)
        {
            // When the request supplies no id, it defaults to 0; either way it is passed unchanged
            // to the command setup.
            ViewBag.Navigation = CommandsWrapper.SetCommands(CommandsForPage.OrganizationsIndex, id);
            ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/administration/organization");
            return View(new OrganizationsModel());
        }
    }
}
