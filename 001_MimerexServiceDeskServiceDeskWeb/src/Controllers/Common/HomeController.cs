/*
 * Serves the landing redirect and a few small session endpoints. Index sends the user to the first
 * matching area: Objects when SD is not activated but AM is and the user holds an AM role, a
 * person page for tree-only users, Main when the user has none of the listed ticket or section
 * roles, and Tickets otherwise.
 */
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Attributes;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using System.Web.Mvc;
using Mimerex.API.Common;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Controllers.Common
{
    [AccessAuthorize(RequiredModules = AccessAuthorizeAttribute.ModulesCombination.SDorAM, ForbiddenRoles = "")]
    public class HomeController : Infrastructure.Controller
    {
        #region constructors

        public HomeController()
            : base("", AppIds.SD)
        {
        }

        #endregion

        #region actions

        public ActionResult Index()
        {
            // The checks run in order and the first match wins, so a tree-only user still goes to
            // Objects when this first condition holds.
            if (!ActivationHelper.IsSdActivated && ActivationHelper.IsAmActivated && PersonPrincipal.Current.LocalIdentity.Details.HaveAnyAMRole())
                return RedirectToAction("Index", "Objects");

            if (PersonPrincipal.Current.LocalIdentity.IsOnlyTreeUser)
                return RedirectToAction("Detail", "Person", new { id = "asset" });

            if (!PersonPrincipal.Current.LocalIdentity.Details.HaveAnySectionRole(tPerson.TicketRoles.SectionSolver |
                tPerson.TicketRoles.SectionOperator | tPerson.TicketRoles.SectionManager | tPerson.TicketRoles.SectionReader |
                tPerson.TicketRoles.TicketSolver | tPerson.TicketRoles.TicketApprovalAuthority | tPerson.TicketRoles.SectionExceptionalSolver |
                tPerson.TicketRoles.TicketFollower))
            {
                return RedirectToAction("Index", "Main");
            }

            return RedirectToAction("Index", "Tickets");
        }

        [HttpPost]
        public JsonResult AutoLogoutMinutes()
        {
            // This is POST-only, and the value is read from DbProperty on each call.
            return new JsonResult() { Data = DbProperty.AutoLogoutMinutes };
        }

        [HttpPost]
        public JsonResult KeepSessionAlive()
        {
            return new JsonResult() { Data = "Success" };
        }

        /// <summary>
        /// AllowGet lets a plain GET request receive the JSON value true.
        /// </summary>
        public ActionResult IsRunning()
        {
            return Json(true, JsonRequestBehavior.AllowGet);
        }
        #endregion
    }
}
