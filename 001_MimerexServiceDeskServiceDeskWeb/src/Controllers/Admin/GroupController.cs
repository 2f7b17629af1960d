using System.Net;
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
    /// One group: its detail, its form (new and edit), its members (persons and groups) and the
    /// groups that it or a person belongs to (membership).
    /// </summary>
    [AccessAuthorize(Roles = "Administrator, SettingsManager", RequiredModules = AccessAuthorizeAttribute.ModulesCombination.SDorAM)]
    public class GroupController : Infrastructure.Controller
    {
        public GroupController() : base(SiteIds.Groups, AppIds.Admin) { }

        public ActionResult Index(int id)
        {
            ViewBag.Navigation = CommandsWrapper.SetCommands(CommandsForPage.GroupIndex, id);
            ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/administration/groups/detail");

            return View("~/Views/Group/Detail.cshtml", GroupDetailModel.Get(id));
        }

        public ActionResult Create()
        {
            ViewBag.Navigation = CommandsWrapper.SetCommands(CommandsForPage.OnlySubmitOk);
            ViewBag.Heading = Localization.NewGroup;
            ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/administration/groups/create-group");

            return View("Edit", new GroupEditModel());
        }

        /// <summary>
        /// The everyone group and the registered users' group are not edited (tRole.CanBeEdited).
        /// </summary>
        public ActionResult Edit(int id)
        {
            if (!tRole.CanBeEdited(id))
                throw new CustomHttpException(HttpStatusCode.Forbidden, Localization.AccessDenied);

            ViewBag.Navigation = CommandsWrapper.SetCommands(CommandsForPage.OnlySubmitOk);
            ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/administration/groups/detail/edit");

            return View(GroupEditModel.Get(id));
        }

        /// <summary>
        /// Saves a new group (iRoleId 0) or a group's name and description; a form without a name
        /// comes back with its message, a saved one goes to the list.
        /// </summary>
        [HttpPost, ValidateAntiForgeryToken]
        public ActionResult Edit(GroupEditModel model)
        {
            if (model.iRoleId > 0 && !tRole.CanBeEdited(model.iRoleId))
                throw new CustomHttpException(HttpStatusCode.Forbidden, Localization.AccessDenied);

            if (!ModelState.IsValid)
            {
                ViewBag.Navigation = CommandsWrapper.SetCommands(CommandsForPage.OnlySubmitOk);
                ViewBag.Heading = model.iRoleId == 0 ? Localization.NewGroup : null;
                return View("Edit", model);
            }

            tRole.CreateOrUpdate(model);
            return RedirectToAction("Index", "Groups");
        }

        public ActionResult Members(int id)
        {
            var model = new GroupMembersModel(id);
            ViewBag.Navigation = CommandsWrapper.SetCommands(CommandsForPage.MembersIndex, model.AllowEdit);
            ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/administration/groups/detail/members");

            return View(model);
        }

        /// <summary>
        /// The form of the persons and groups to add to the group's members (a popup).
        /// </summary>
        public ActionResult AddMember(int id)
        {
            ViewBag.RoleId = id;
            return PartialView("~/Views/Group/_AddMember.cshtml", new GroupUserSelectorModel(GroupUserSelectorModel.SelectionType.UsersAndGroups));
        }

        /// <summary>
        /// Adds the persons and groups (ids, comma-separated) to the group's members, where the
        /// group's members may be edited (GroupMembersModel.AllowEdit).
        /// </summary>
        [HttpPost, ValidateAntiForgeryToken]
        public ActionResult AddMember(int id, string personIds, string roleIds)
        {
            CheckMembersEditable(id);
            tRole.AddMembersToGroup(id, roleIds, personIds);
            return Json(1);
        }

        /// <summary>
        /// Removes members of the group: persons by their membership rows (tRolePerson ids) and
        /// groups by their links (tRoleRole ids, those the person may change:
        /// tRole.CheckGroupsBeforeRemoving); the persons that the group held through a removed
        /// member group leave it too. Links that stay are answered with a message.
        /// </summary>
        [HttpPost, ValidateAntiForgeryToken]
        public ActionResult DeleteMember(int id, string rolePersonIds, string roleRoleIds)
        {
            CheckMembersEditable(id);
            string links = tRole.CheckGroupsBeforeRemoving(roleRoleIds);
            tRole.RemoveUsersFromGroup(rolePersonIds);
            tRole.RemoveRolesFromGroup(links);
            tRole.RolePersonIncluded_Reduce();
            return Removed(links, roleRoleIds);
        }

        /// <summary>
        /// The groups that a group (id) or a person (userId) belongs to.
        /// </summary>
        public ActionResult Membership(int id = 0, int userId = 0)
        {
            var model = new GroupMembershipModel(id, userId);
            ViewBag.Navigation = CommandsWrapper.SetCommands(CommandsForPage.MembershipIndex, id);
            ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/administration/groups/detail/membership");

            return View(model);
        }

        /// <summary>
        /// The form of the groups that a group (roleId) or a person (userId) is to become a member
        /// of (a popup).
        /// </summary>
        public ActionResult AddMembership(int roleId = 0, int userId = 0)
        {
            ViewBag.RoleId = roleId;
            ViewBag.UserId = userId;
            return PartialView("~/Views/Group/_AddMembership.cshtml",
                new GroupUserSelectorModel(GroupUserSelectorModel.SelectionType.Groups, !PersonPrincipal.CurrentPerson.IsAdmin()));
        }

        /// <summary>
        /// Makes the group (roleId) or else the person (userId) a member of the groups of roleIds
        /// (comma-separated).
        /// </summary>
        [HttpPost, ValidateAntiForgeryToken]
        public ActionResult AddMembership(int roleId, int userId, string roleIds)
        {
            if (roleId > 0)
            {
                if (!string.IsNullOrEmpty(roleIds))
                    tRole.AddGroupMembership(roleId, roleIds);
            }
            else
            {
                foreach (int groupId in roleIds.ToIntList())
                    tRole.AddMembersToGroup(groupId, null, userId.ToString());
            }
            return Json(1);
        }

        /// <summary>
        /// Ends the memberships of a group (roleId: tRoleRole ids, those the person may change) or
        /// else of a person (userId: tRolePerson ids) in the groups of the membership list.
        /// </summary>
        [HttpPost, ValidateAntiForgeryToken]
        public ActionResult DeleteMembership(int roleId, int userId, string ids)
        {
            if (roleId == 0)
            {
                tRole.RemoveUserMembershipFrom(userId, ids);
                return new EmptyResult();
            }

            string links = tRole.CheckGroupsBeforeRemoving(ids);
            tRole.RemoveGroupMembershipFrom(links);
            return Removed(links, ids);
        }

        private static void CheckMembersEditable(int id)
        {
            if (!new GroupMembersModel(id).AllowEdit)
                throw new CustomHttpException(HttpStatusCode.Forbidden, Localization.AccessDenied);
        }

        /// <summary>
        /// The answer to a removal of links: a message where some of the asked ones stayed.
        /// </summary>
        private ActionResult Removed(string removed, string asked)
        {
            if (removed.ToIntList().Count < asked.ToIntList().Count)
                return Json(new { Message = Localization.CannotBeRemoved });
            return new EmptyResult();
        }
    }
}
