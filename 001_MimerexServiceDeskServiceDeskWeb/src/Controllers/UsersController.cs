/*
 * Serves the user administration pages. Index renders the user list and GetDetail renders a detail
 * partial for one user id. Three POST actions (remove or recover, hide, show) each pass a whole
 * ids string to tPerson and reply with an empty result. The class attribute limits access by role
 * and by module combination.
 */
using System;
using System.Web.Mvc;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Commands;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Controllers
{
    [AccessAuthorize(Roles = "Administrator, SettingsManager, ContactManager",
        RequiredModules = AccessAuthorizeAttribute.ModulesCombination.SDorAM)]
    public class UsersController : Infrastructure.Controller
    {
        public UsersController()
            : base(SiteIds.Users, AppIds.Admin)
        {
        }

        public ActionResult Index()
        {
            ViewBag.Navigation = CommandsWrapper.SetCommands(CommandsForPage.UsersIndex);
            ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/administration/users");
            return View(new UsersModel());
        }

        public ActionResult GetDetail(int userId)
        {
            var model = UserDetailsModel.Get(userId);
            return PartialView("~/Views/User/_Detail.cshtml", model);
        }

        [HttpPost, ValidateAntiForgeryToken]
        public ActionResult RemoveOrRecover(string ids, Boolean remove)
        {
            // The ids string goes through unparsed. Its format, and how remove is applied, are
            // left to tPerson.
            tPerson.RemoveOrRecoverMultiple(ids, remove);
            // No body is returned, so the client sees success only as a normal status code.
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
