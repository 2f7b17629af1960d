/*
 * Serves the administration scripts page, open only to the listed roles and module combination.
 * Index passes the id straight into ScriptsViewModel and renders the scripts view with its help
 * link and ScriptsIndex navigation.
 */
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Commands;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Service;
using System.Web.Mvc;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Controllers
{
    [AccessAuthorize(Roles = "CustomApplicationsManager, Administrator",
        RequiredModules = AccessAuthorizeAttribute.ModulesCombination.SDorAMCustomApps)]
    public class ScriptsController : Infrastructure.Controller
    {
        /// <summary>
        /// The base constructor binds this controller to the Scripts site and the Admin app ids.
        /// </summary>
        public ScriptsController()
            : base(SiteIds.Scripts, AppIds.Admin) { }

        public ActionResult Index(int id)
        {
            ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/administration/applications/app/scripts");
            ViewBag.Navigation = CommandsWrapper.SetCommands(CommandsForPage.ScriptsIndex);

            return View("~/Views/Admin/Scripts/Index.cshtml", new ViewModels.Admin.ScriptsViewModel(id));
        }
    }
}
