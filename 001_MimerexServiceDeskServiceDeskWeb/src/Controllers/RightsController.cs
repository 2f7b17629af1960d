/*
 * Serves the administration pages and dialogs that list, create, edit, delete and bulk-replace
 * service desk section rights, seen from a section, a user or a role. The edit actions carry the
 * viewpoint as an integer type (1 section, 2 user, 3 role), which is stored on the model so the
 * POST can choose its checks and help link. GET actions build a model, set ViewBag navigation and
 * help links, and render a full page or a partial dialog. POST actions check input, call
 * SectionRight to persist, and return JSON 1 on success or re-render the dialog with model errors.
 * OverrideAuthorization makes an action's own AccessAuthorize replace the class-level role list.
 */
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Exceptions;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Commands;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Sections;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;
using System;
using System.Web.Mvc;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Controllers
{
    /// <summary>
    /// Governs only the actions without OverrideAuthorization: SectionRights, the EditRight GET,
    /// both ReplaceAllSectionRights and MultipleSectionsRightsDelete.
    /// </summary>
    [AccessAuthorize(Roles = "Administrator, SectionAdmin, SettingsManager", RequiredModules = AccessAuthorizeAttribute.ModulesCombination.SD)]
    public class RightsController : Infrastructure.Controller
    {
        public RightsController()
          : base(string.Empty, AppIds.Admin)
        {
        }

        /// <summary>
        /// Because the class filter is overridden, ContactManager can open a user's rights while
        /// SectionAdmin cannot.
        /// </summary>
        [AccessAuthorize(Roles = "Administrator, SettingsManager, ContactManager")]
        [OverrideAuthorization]
        public ActionResult UserRights(int userId)
        {
            this.ViewBag.Navigation = (object)CommandsWrapper.SetCommands(CommandsForPage.UserOrRoleRightsIndex);
            this.ViewBag.HelpUrl = (object)Help.GetUrl("list-of-windows/mimerex-webapp/administration/users/detail/user-rights");
            // UserRights and RoleRights share one view; the boolean tells RightsModel whether the
            // id is a user (true) or a role (false).
            return (ActionResult)this.View("~/Views/Rights/Index.cshtml", (object)new RightsModel(userId, true));
        }

        [AccessAuthorize(Roles = "Administrator, SettingsManager")]
        [OverrideAuthorization]
        public ActionResult RoleRights(int roleId)
        {
            this.ViewBag.Navigation = (object)CommandsWrapper.SetCommands(CommandsForPage.UserOrRoleRightsIndex);
            this.ViewBag.HelpUrl = (object)Help.GetUrl("list-of-windows/mimerex-webapp/administration/groups/detail/group-rights");
            return (ActionResult)this.View("~/Views/Rights/Index.cshtml", (object)new RightsModel(roleId, false));
        }

        public ActionResult SectionRights(int sectionId)
        {
            this.ViewBag.Navigation = (object)CommandsWrapper.SetCommands(CommandsForPage.SectionRightsIndex);
            this.ViewBag.HelpUrl = (object)Help.GetUrl("list-of-windows/mimerex-webapp/administration/service-desk/service/detail/authorization");
            return (ActionResult)this.View("~/Views/Section/Rights.cshtml", (object)new SectionRightsModel(sectionId));
        }

        /// <summary>
        /// Loads the existing right by id and stamps the viewpoint type on it so the form posts it
        /// back; a type other than 1 to 3 leaves HelpUrl unset.
        /// </summary>
        public ActionResult EditRight(int id, int type)
        {
            EditRightsModel right = EditRightsModel.GetRight(id);
            this.ViewBag.buttonLabel = (object)Localization.Edit;
            right.Type = type;
            switch (type)
            {
                case 1:
                    this.ViewBag.HelpUrl = (object)Help.GetUrl("list-of-windows/mimerex-webapp/administration/service-desk/service/detail/edit_service-authorization");
                    break;
                case 2:
                    this.ViewBag.HelpUrl = (object)Help.GetUrl("list-of-windows/mimerex-webapp/administration/users/detail/service-authorization");
                    break;
                case 3:
                    this.ViewBag.HelpUrl = (object)Help.GetUrl("list-of-windows/mimerex-webapp/administration/groups/detail/service-authorization");
                    break;
            }
            return (ActionResult)this.PartialView("~/Views/Rights/_EditRights.cshtml", (object)right);
        }

        [AccessAuthorize(Roles = "Administrator, SectionAdmin, SettingsManager, ContactManager")]
        [HttpPost]
        [ValidateAntiForgeryToken]
        [OverrideAuthorization]
        public ActionResult EditRight(EditRightsModel model)
        {
            switch (model.Type)
            {
                case 1:
                    // For a section, an iHdSectionRightsId of 0 marks a new right, which gets the
                    // create help page instead of the edit page.
                    this.ViewBag.HelpUrl = model.iHdSectionRightsId == 0 ? (object)Help.GetUrl("list-of-windows/mimerex-webapp/administration/service-desk/service/detail/service-authorization") : (object)Help.GetUrl("list-of-windows/mimerex-webapp/administration/service-desk/service/detail/edit_service-authorization");
                    break;
                case 2:
                    this.ViewBag.HelpUrl = (object)Help.GetUrl("list-of-windows/mimerex-webapp/administration/users/detail/service-authorization");
                    break;
                case 3:
                    this.ViewBag.HelpUrl = (object)Help.GetUrl("list-of-windows/mimerex-webapp/administration/groups/detail/service-authorization");
                    break;
            }
            // A section-side right needs at least one member: person ids, role ids or a single
            // member id. For example, empty PersonsIds, null RolesIds and SectionRightsMemberId 0
            // yield the error.
            if (model.Type == 1 && string.IsNullOrEmpty(model.PersonsIds) && (string.IsNullOrEmpty(model.RolesIds) && model.SectionRightsMemberId == 0))
                this.ModelState.AddModelError("SectionRightsMemberId", Localization.ChooseUserOrRole);
            if (model.Type == 2 || model.Type == 3)
            {
                if (string.IsNullOrEmpty(model.SectionIds))
                {
                    // Before re-rendering, the model is rebuilt as an EditRightsUserOrRoleModel
                    // from the posted one, so the view gets that type for the user or role dialog.
                    model = new EditRightsUserOrRoleModel(model);
                    this.ModelState.AddModelError("sectionsGrid", Localization.ChooseSection);
                }
            }
            // A RequesterRoleId of 0 means no role was chosen. The checks above only add errors
            // and do not return, so every failed check is reported in one response.
            if (model.RequesterRoleId == 0)
            {
                if (model.Type == 2 || model.Type == 3)
                    model = new EditRightsUserOrRoleModel(model);
                this.ModelState.AddModelError("RequesterRoleId", Localization.ChooseRole);
            }
            // Nothing is persisted while any error is present; the dialog is shown again with the
            // messages.
            if (!this.ModelState.IsValid)
                return (ActionResult)this.PartialView("~/Views/Rights/_EditRights.cshtml", (object)model);

            try
            {
                SectionRight.AddOrUpdateRight(model);
                // The client treats JSON 1 as success; any other reply is dialog markup to show
                // again.
                return (ActionResult)Json((object)1);
            }
            catch (ValidationException ex)
            {
                // Only a ValidationException is turned into a form-wide error; any other exception
                // propagates out of the action.
                this.ModelState.AddModelError("", ((Exception)ex).Message);
                // A new section-side right is re-rendered with the action's default partial view;
                // every other case uses the shared edit dialog.
                if (model.Type == 1 && model.iHdSectionRightsId == 0)
                    return (ActionResult)this.PartialView((object)model);
                return (ActionResult)this.PartialView("~/Views/Rights/_EditRights.cshtml", (object)model);
            }
        }

        [AccessAuthorize(Roles = "Administrator, SectionAdmin, SettingsManager, ContactManager")]
        [HttpPost]
        [ValidateAntiForgeryToken]
        [OverrideAuthorization]
        public ActionResult DeleteRight(int rightId)
        {
            // Returns 1 once DeleteRight returns, without checking whether the id existed.
            SectionRight.DeleteRight(rightId);
            return (ActionResult)Json((object)1);
        }

        [AccessAuthorize(Roles = "Administrator, SectionAdmin, SettingsManager, ContactManager")]
        [HttpPost]
        [ValidateAntiForgeryToken]
        [OverrideAuthorization]
        public ActionResult DeleteMultipleRights(string rightsIds)
        {
            // The id list string is passed unchanged; its format is for SectionRight.DeleteRights
            // to parse.
            SectionRight.DeleteRights(rightsIds);
            return (ActionResult)Json((object)1);
        }

    
        [AccessAuthorize(Roles = "Administrator, SectionAdmin, SettingsManager, ContactManager")]
        [OverrideAuthorization]
        public ActionResult CreateRight(int id, int type)
        {
            EditRightsModel m;
            // Type 1 starts from the blank right that GetRight(0) gives and binds it to the
            // section. Type 2 marks a person, and any other type is treated as a role. Only type 2
            // sets IsPerson.
            if (type == 1)
            {
                m = EditRightsModel.GetRight(0);
                this.ViewBag.HelpUrl = (object)Help.GetUrl("list-of-windows/mimerex-webapp/administration/service-desk/service/detail/service-authorization");
                m.liHdSectionRightsHdSectionId = id;
            }
            else if (type == 2)
            {
                m = (EditRightsModel)new EditRightsUserOrRoleModel();
                m.IsPerson = true;
                this.ViewBag.HelpUrl = (object)Help.GetUrl("list-of-windows/mimerex-webapp/administration/users/detail/service-authorization");
                m.liHdSectionRightsPersonId = new int?(id);
            }
            else
            {
                m = (EditRightsModel)new EditRightsUserOrRoleModel();
                this.ViewBag.HelpUrl = (object)Help.GetUrl("list-of-windows/mimerex-webapp/administration/groups/detail/service-authorization");
                m.liHdSectionRightsRoleId = new int?(id);
            }
            this.ViewBag.Heading = (object)Localization.NewRight;
            // The requester role defaults to the role that GetRoleEveryone returns, so a new right
            // opens with it already chosen.
            m.RoleEveryone = EditRightsModel.GetRoleEveryone();
            m.RequesterRoleId = m.RoleEveryone;
            m.Type = type;
            return (ActionResult)this.PartialView("~/Views/Rights/_EditRights.cshtml", (object)m);
        }

        [RequireAttribute("multiSelectedSectionsIds")]
        public ActionResult ReplaceAllSectionRights(
          int sectionId,
          string multiSelectedSectionsIds = "")
        {
            ReplaceAllRightsModel replaceAllRightsModel = new ReplaceAllRightsModel(sectionId);
            replaceAllRightsModel.SectionsIds = multiSelectedSectionsIds;
            // An empty id list means a single section is being rewritten; a non-empty list means
            // the multi-section edit, which has its own help page.
            this.ViewBag.HelpUrl = string.IsNullOrEmpty(multiSelectedSectionsIds) ? (object)Help.GetUrl("list-of-windows/mimerex-webapp/administration/service-desk/service/detail/rewrite_service-authorization") : (object)Help.GetUrl("list-of-windows/mimerex-webapp/administration/service-desk/service/multi_edit/authorization");
            return (ActionResult)this.PartialView("~/Views/Rights/_ReplaceAllRights.cshtml", (object)replaceAllRightsModel);
        }

        [RequireAttribute("ModelSectionId")]
        [HttpPost]
        [ValidateAntiForgeryToken]
        public ActionResult ReplaceAllSectionRights(ReplaceAllRightsModel model)
        {
            // The help link is chosen again from the posted SectionsIds, so a re-rendered dialog
            // keeps the same page as the GET.
            this.ViewBag.HelpUrl = string.IsNullOrEmpty(model.SectionsIds) ? (object)Help.GetUrl("list-of-windows/mimerex-webapp/administration/service-desk/service/detail/rewrite_service-authorization") : (object)Help.GetUrl("list-of-windows/mimerex-webapp/administration/service-desk/service/multi_edit/authorization");
            // A ModelSectionId of 0 means no section was picked in the dialog, so nothing is
            // replaced.
            if (model.ModelSectionId == 0)
            {
                this.ModelState.AddModelError("ModelSectionId", Localization.ChooseSection);
                return (ActionResult)this.PartialView("~/Views/Rights/_ReplaceAllRights.cshtml", (object)model);
            }
            try
            {
                // ModelSectionId, SectionId and SectionsIds are handed on as posted;
                // SectionRight.ReplaceAllRights decides how they combine.
                SectionRight.ReplaceAllRights(model.ModelSectionId, model.SectionId, model.SectionsIds);
                return (ActionResult)Json((object)1);
            }
            catch (Exception ex)
            {
                this.ModelState.AddModelError("", ex.Message);
                return (ActionResult)this.PartialView("~/Views/Rights/_ReplaceAllRights.cshtml", (object)model);
            }
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public ActionResult MultipleSectionsRightsDelete(string sectionsIds)
        {
            // A null or empty list skips the delete, and the redirect to the Sections index
            // happens either way.
            if (!string.IsNullOrEmpty(sectionsIds))
                SectionRight.DeleteRightsBySectionIds(sectionsIds);
            return (ActionResult)this.RedirectToAction("Index", "Sections");
        }
    }
}
