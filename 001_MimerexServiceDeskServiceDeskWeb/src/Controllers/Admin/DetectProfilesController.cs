/*
 * Serves the detect-profiles administration page, attaching page commands and a help link before
 * rendering a new, empty model.
 */
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Commands;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.DetectProfiles;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Attributes;
using System.Web.Mvc;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Controller = Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Controller;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Controllers.Admin
{
    /// <summary>
    /// Every action here is gated by these roles and the AM module combination.
    /// </summary>
    [AccessAuthorize(Roles = "Administrator,SettingsManager", RequiredModules = AccessAuthorizeAttribute.ModulesCombination.AM)]
    public class DetectProfilesController : Controller
    {
        /// <summary>
        /// Ties this controller to the detect-profiles site id under the admin application.
        /// </summary>
        public DetectProfilesController()
            : base(SiteIds.DetectProfiles, AppIds.Admin)
        {
        }

        public ActionResult Index()
        {
            // Navigation and help link go into ViewBag before the view is returned.
            ViewBag.Navigation = CommandsWrapper.SetCommands(CommandsForPage.DetectProfilesIndex);
            ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/administration/asset-management/detect-profiles");

            // No data is loaded here; the model starts empty.
            return View(new DetectProfilesModel());
        }
    }
}
