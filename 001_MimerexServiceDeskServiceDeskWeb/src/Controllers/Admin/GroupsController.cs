using System.Linq;
using System.Web.Mvc;
using Mimerex.API.Utils;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Attributes;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Commands;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Controllers.Admin
{
    /// <summary>
    /// The list of groups (Administration > Groups): open to administrators and settings managers,
    /// as the administration menu shows it.
    /// </summary>
    [AccessAuthorize(Roles = "Administrator, SettingsManager", RequiredModules = AccessAuthorizeAttribute.ModulesCombination.SDorAM)]
    public class GroupsController : Infrastructure.Controller
    {
        public GroupsController() : base(SiteIds.Groups, AppIds.Admin)
        {
        }

        public ActionResult Index()
        {
            ViewBag.Navigation = CommandsWrapper.SetCommands(CommandsForPage.GroupsIndex);
            ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/administration/groups");

            return View(new GroupsModel());
        }

        public ActionResult GetDetail(int groupId)
        {
            return PartialView("~/Views/Group/_Detail.cshtml", GroupDetailModel.Get(groupId));
        }

        /// <summary>
        /// Removes the groups of ids (comma-separated) that may be removed: those nothing refers to
        /// (tRole.CanBeDeleted) and that the person may change (a settings manager not those in a
        /// private group); the others stay and the answer says so. Else the list again.
        /// </summary>
        [HttpPost, ValidateAntiForgeryToken]
        public ActionResult Delete(string ids)
        {
            var all = ids.ToIntList();
            var removable = all.Where(id => tRole.CanBeDeleted(id) && PersonPrincipal.CurrentPerson.CanManipulateWithGroups(id)).ToList();
            tRole.Delete(string.Join(",", removable));
            if (removable.Count < all.Count)
                return Json(new { Message = Localization.CannotBeRemoved });
            return RedirectToAction("Index");
        }
    }
}
