/*
 * Sends a user who opens the administration entry point to the first administration page their
 * rights allow. If no such page applies, it sends them to the home page instead.
 */
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models;
using System.Web.Mvc;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Controllers.Common
{
    public class AdministrationController : Infrastructure.Controller
    {
        public AdministrationController()
        : base("", AppIds.Admin)
        {
        }

        /// <summary>
        /// Přesměrování na první menu podle práv daného uživatele
        /// </summary>
        public ActionResult Index()
        {
            var redirectToAction = PersonPrincipal.CurrentPerson.GetAdministrationRedirectAction();
            if (redirectToAction != null)
            {
                // The pair's Key is used as the action name and its Value as the controller name.
                return RedirectToAction(redirectToAction.Value.Key, redirectToAction.Value.Value);
            }
            return RedirectToAction("Index", "Home");
        }
    }
}
