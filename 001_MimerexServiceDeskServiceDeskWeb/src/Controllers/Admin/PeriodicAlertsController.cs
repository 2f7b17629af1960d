/*
 * Serves the periodic alerts administration page, open only to the Administrator role under the
 * SDorAM module rule. Index first checks a database property, and when it is set, rejects the
 * request with 403 Forbidden and a localized access-denied message. Otherwise it sets navigation
 * commands and a help link, then renders the view with a new model.
 */
using Mimerex.API.Common;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Attributes;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Commands;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;
using System.Net;
using System.Web.Mvc;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Controllers.Admin
{
    [AccessAuthorize(Roles = "Administrator", RequiredModules = AccessAuthorizeAttribute.ModulesCombination.SDorAM)]
    public class PeriodicAlertsController : Infrastructure.Controller
    {
        public PeriodicAlertsController() : base(Models.SiteIds.PeriodicAlerts, Models.AppIds.Admin) { }

        // GET: PeriodicAlerts
        public ActionResult Index(int id = 0)
        {
            // This check runs before any view data is built, so a forbidden request does no
            // further work.
            if (DbProperty.WA_PeriodicAlerts_ManagedOnlyByProvider)
            {
                throw new CustomHttpException(HttpStatusCode.Forbidden, Localization.AccessIsDenied);
            }

            // This call passes false as a third argument, which the organizations page leaves out.
            ViewBag.Navigation = CommandsWrapper.SetCommands(CommandsForPage.PeriodicAlertsIndex, id, false);
            ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/administration/periodic-alerts");
            return View(new PeriodicAlertsModel());
        }
    }
}
