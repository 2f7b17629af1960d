/*
 * Serves the admin page for users in ASP.NET MVC. Index renders the full page with its command set
 * and help link, and GetDetail returns one user's details as a partial view. The three POST
 * actions pass the caller's raw ids string straight to tPerson for bulk remove/recover, hide or
 * show.
 */
using System.Web.Mvc;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Attributes;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Commands;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Controllers.Admin
{
    /// <summary>
    /// Applies to every action below, so no action repeats its own role or module check.
    /// </summary>
    [AccessAuthorize(Roles = "Administrator, SettingsManager, ContactManager", RequiredModules = AccessAuthorizeAttribute.ModulesCombination.SDorAM)]
    public class UsersController : Infrastructure.Controller
    {
        public UsersController() : base(SiteIds.Users, AppIds.Admin)
        {
        }

        public ActionResult Index()
        {
            ViewBag.Navigation = CommandsWrapper.SetCommands(CommandsForPage.UsersIndex);
            ViewBag.HelpUrl = Infrastructure.Help.GetUrl("list-of-windows/mimerex-webapp/administration/users");

            return View(new UsersModel());
        }

        public ActionResult GetDetail(int userId)
        {
            UserDetailsModel model = UserDetailsModel.Get(userId);
            // Uses an explicit path because the detail partial lives in the User views folder, not
            // this controller's.
            return this.PartialView("~/Views/User/_Detail.cshtml", model);
        }

        [HttpPost, ValidateAntiForgeryToken]
        public ActionResult RemoveOrRecover(string ids, bool remove)
        {
            // The remove flag picks the direction: true removes and false recovers the same ids.
            tPerson.RemoveOrRecoverMultiple(ids, remove);
            // Returns no body, so a client can only learn success from the status code.
            return new EmptyResult();
        }

        [HttpPost, ValidateAntiForgeryToken]
        public ActionResult Hide(string ids)
        {
            tPerson.HideMultiple(ids);
            return new EmptyResult();
        }

        [HttpPost, ValidateAntiForgeryToken]
        public ActionResult Show(string ids)
        {
            tPerson.ShowMultiple(ids);
            return new EmptyResult();
        }
    }
}
