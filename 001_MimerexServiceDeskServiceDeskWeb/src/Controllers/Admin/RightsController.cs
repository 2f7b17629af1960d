/*
 * Serves the administration pages and dialogs for service-desk section rights, seen from three
 * sides: a section, a user or a role. An integer type (1, 2 or 3) travels from the create or edit
 * GET request into the model and back on POST. It decides the help page, which validation runs and
 * which model shape is re-rendered. Successful POSTs return JSON 1, while failed validation
 * returns the edit partial again with errors, so the client can tell which happened. Saving,
 * deleting and copying rights are handed to SectionRight.
 */
using System;
using System.Web;
using System.Web.Mvc;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Exceptions;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Attributes;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Sections;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Commands;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Controllers.Admin
{
    /// <summary>
    /// These roles apply to every action without OverrideAuthorization, which in MVC 5 makes an
    /// action ignore this controller-level filter. So SectionRights, the EditRight GET, both
    /// ReplaceAllSectionRights actions and MultipleSectionsRightsDelete are limited to this list,
    /// while the other actions declare their own.
    /// </summary>
    [AccessAuthorize(Roles = "Administrator, SectionAdmin, SettingsManager", RequiredModules = AccessAuthorizeAttribute.ModulesCombination.SD)]
    public class RightsController : Infrastructure.Controller
    {
        /// <summary>
        /// right of a section
        /// </summary>
        private const int SectionRightsType = 1;

        /// <summary>
        /// right of a user
        /// </summary>
        private const int PersonRightsType = 2;

        /// <summary>
        /// right of a role
        /// </summary>
        private const int RoleRightsType = 3;

        /// <summary>
        /// success result
        /// </summary>
        private const int Success = 1;

        /// <summary>
        /// constructor
        /// </summary>
        public RightsController() : base(string.Empty, AppIds.Admin)
        {
        }

        /// <summary>
        /// return UserRights view
        /// </summary>
        /// <returns>view</returns>
        [OverrideAuthorization, AccessAuthorize(Roles = "Administrator, SettingsManager, ContactManager", RequiredModules = AccessAuthorizeAttribute.ModulesCombination.SD)]
        public ActionResult UserRights(int userId)
        {
            // User and role rights pages share one command set, and both render the same Index
            // view.
            this.ViewBag.Navigation = CommandsWrapper.SetCommands(CommandsForPage.UserOrRoleRightsIndex);
            this.ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/administration/users/detail/user-rights");

            // The second RightsModel argument is true here and false in RoleRights, which lets the
            // shared view build the same page for a user or a role.
            return this.View("~/Views/Rights/Index.cshtml", new RightsModel(userId, true));
        }

        /// <summary>
        /// return RoleRights view
        /// </summary>
        /// <returns>view</returns>
        [OverrideAuthorization, AccessAuthorize(Roles = "Administrator, SettingsManager", RequiredModules = AccessAuthorizeAttribute.ModulesCombination.SD)]
        public ActionResult RoleRights(int roleId)
        {
            this.ViewBag.Navigation = CommandsWrapper.SetCommands(CommandsForPage.UserOrRoleRightsIndex);
            this.ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/administration/groups/detail/group-rights");

            return this.View("~/Views/Rights/Index.cshtml", new RightsModel(roleId, false));
        }

        /// <summary>
        /// return SectionRights view
        /// </summary>
        /// <returns>view</returns>
        public ActionResult SectionRights(int sectionId)
        {
            this.ViewBag.Navigation = CommandsWrapper.SetCommands(CommandsForPage.SectionRightsIndex);
            this.ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/administration/service-desk/service/detail/authorization");
            // Section rights use their own view and model, unlike the shared user and role page
            // above.
            return this.View("~/Views/Section/Rights.cshtml", new SectionRightsModel(sectionId));
        }

        /// <summary>
        /// get _EditRights partial view
        /// </summary>
        /// <param name="id">identifier</param>
        /// <param name="type">right type</param>
        /// <returns>_EditRights partial view</returns>
        public ActionResult EditRight(int id, int type)
        {
            // Loads the right by id. Type comes from the request rather than from the loaded
            // right, and it is stored on the model so the posted form says which of the three
            // contexts it belongs to.
            EditRightsModel model = EditRightsModel.GetRight(id);
            this.ViewBag.buttonLabel = Localization.Edit;
            model.Type = type;
            // Each context has its own help page. An unknown type leaves HelpUrl unset.
            switch (type)
            {
                case SectionRightsType:
                    this.ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/administration/service-desk/service/detail/edit-service-authorization");
                    break;
                case PersonRightsType:
                    this.ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/administration/users/detail/service-authorization");
                    break;
                case RoleRightsType:
                    this.ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/administration/groups/detail/service-authorization");
                    break;
                default:
                    break;
            }
            return this.PartialView("~/Views/Rights/_EditRights.cshtml", model);
        }

        /// <summary>
        /// edit rights
        /// </summary>
        /// <param name="model">model</param>
        /// <returns>html response</returns>
        [OverrideAuthorization, AccessAuthorize(Roles = "Administrator, SectionAdmin, SettingsManager, ContactManager", RequiredModules = AccessAuthorizeAttribute.ModulesCombination.SD), HttpPost, ValidateAntiForgeryToken]
        public ActionResult EditRight(EditRightsModel model)
        {
            // The help URL is chosen again because an invalid post re-renders the partial. For a
            // section, iHdSectionRightsId 0 marks a new right, since CreateRight builds its model
            // with GetRight(0), and that case gets the creation help page.
            int type = model.Type;
            switch (type)
            {
                case SectionRightsType:
                    this.ViewBag.HelpUrl = model.iHdSectionRightsId == 0 ? Help.GetUrl("list-of-windows/mimerex-webapp/administration/service-desk/service/detail/service-authorization") : Help.GetUrl("list-of-windows/mimerex-webapp/administration/service-desk/service/detail/edit-service-authorization");
                    break;
                case PersonRightsType:
                    this.ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/administration/users/detail/service-authorization");
                    break;
                case RoleRightsType:
                    this.ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/administration/groups/detail/service-authorization");
                    break;
                default:
                    break;
            }

            // From a section, at least one member must be given: a list of persons, a list of
            // roles, or a single member id. With all three empty, the error is attached to
            // SectionRightsMemberId.
            if (model.Type == SectionRightsType && string.IsNullOrEmpty(model.PersonsIds) && string.IsNullOrEmpty(model.RolesIds) && model.SectionRightsMemberId == 0)
            {
                this.ModelState.AddModelError("SectionRightsMemberId", Localization.ChooseUserOrRole);
            }

            if (model.Type == PersonRightsType || model.Type == RoleRightsType)
            {
                if (string.IsNullOrEmpty(model.SectionIds))
                {
                    // The default binder builds the declared EditRightsModel type. For user and
                    // role contexts the model is rewrapped as EditRightsUserOrRoleModel, the type
                    // CreateRight uses, so the re-rendered partial gets the same shape.
                    model = new EditRightsUserOrRoleModel(model);
                    this.ModelState.AddModelError("sectionsGrid", Localization.ChooseSection);
                }
            }

            // A RequesterRoleId of 0 means no requester role was chosen. CreateRight pre-fills the
            // Everyone role, so this fires only when the user clears it.
            if (model.RequesterRoleId == 0)
            {
                if (model.Type == PersonRightsType || model.Type == RoleRightsType)
                {
                    model = new EditRightsUserOrRoleModel(model);
                }
                this.ModelState.AddModelError("RequesterRoleId", Localization.ChooseRole);
            }

            // Errors from all the checks above and from model binding are collected first, and any
            // one of them sends back the partial instead of saving.
            if (!this.ModelState.IsValid)
            {
                return this.PartialView("~/Views/Rights/_EditRights.cshtml", model);
            }

            try
            {
                // Creation and update both go through one call. Only ValidationException is caught
                // below; other exceptions propagate out of the action.
                SectionRight.AddOrUpdateRight(model);
                return this.Json(Success);
            }
            catch (ValidationException e)
            {
                // The empty key makes the message a model-wide error rather than one tied to a
                // field.
                this.ModelState.AddModelError(string.Empty, e.Message);

                if (model.Type == SectionRightsType && model.iHdSectionRightsId == 0)
                {
                    // A new section right is re-rendered without an explicit view path, so MVC
                    // picks the view from the action name by convention. All other cases use
                    // _EditRights.
                    return this.PartialView(model);
                }
                return this.PartialView("~/Views/Rights/_EditRights.cshtml", model);
            }
        }

        /// <summary>
        /// delete right
        /// </summary>
        /// <param name="rightId">right identifier</param>
        /// <returns>json object</returns>
        [OverrideAuthorization, AccessAuthorize(Roles = "Administrator, SectionAdmin, SettingsManager, ContactManager", RequiredModules = AccessAuthorizeAttribute.ModulesCombination.SD)]
        [HttpPost, ValidateAntiForgeryToken]
        public ActionResult DeleteRight(int rightId)
        {
            // Always answers JSON 1 once the call returns. Nothing is caught here.
            SectionRight.DeleteRight(rightId);
            return this.Json(Success);
        }

        /// <summary>
        /// delete multiple rights
        /// </summary>
        /// <param name="rightsIds">rights identifiers</param>
        /// <returns>json object</returns>
        [OverrideAuthorization, AccessAuthorize(Roles = "Administrator, SectionAdmin, SettingsManager, ContactManager", RequiredModules = AccessAuthorizeAttribute.ModulesCombination.SD)]
        [HttpPost, ValidateAntiForgeryToken]
        public ActionResult DeleteMultipleRights(string rightsIds)
        {
            // The id string is passed through unparsed, and its format is up to
            // SectionRight.DeleteRights.
            SectionRight.DeleteRights(rightsIds);
            return this.Json(Success);
        }

        /// <summary>
        /// get _EditRights partial view
        /// </summary>
        /// <param name="id">section, user or role identifier</param>
        /// <param name="type">right type</param>
        /// <returns>_EditRights partial view</returns>
        [OverrideAuthorization, AccessAuthorize(Roles = "Administrator, SectionAdmin, SettingsManager, ContactManager", RequiredModules = AccessAuthorizeAttribute.ModulesCombination.SD)]
        public ActionResult CreateRight(int id, int type)
        {
            EditRightsModel model;
            if (type == SectionRightsType)
            {
                // GetRight(0) gives an empty right, which is then tied to the section from the
                // request.
                model = EditRightsModel.GetRight(0);
                this.ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/administration/service-desk/service/detail/service-authorization");
                model.liHdSectionRightsHdSectionId = id;
            }
            else if (type == PersonRightsType)
            {
                // Both the user and role contexts start from the user-or-role model. Only the user
                // branch sets IsPerson, and each branch fills the id field for its own context.
                model = new EditRightsUserOrRoleModel();
                this.ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/administration/users/detail/service-authorization");
                model.IsPerson = true;
                model.liHdSectionRightsPersonId = id;
            }
            else
            {
                // Any type other than 1 or 2 is treated as a role here, so an unexpected type
                // value creates a role right.
                model = new EditRightsUserOrRoleModel();
                this.ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/administration/groups/detail/service-authorization");
                model.liHdSectionRightsRoleId = id;
            }
            this.ViewBag.Heading = Localization.NewRight;
            // The Everyone role is both remembered on the model and used as the default requester
            // role, which is why the RequesterRoleId == 0 check on POST passes unless the user
            // changes it.
            model.RoleEveryone = EditRightsModel.GetRoleEveryone();
            model.RequesterRoleId = model.RoleEveryone;
            model.Type = type;
            return this.PartialView("~/Views/Rights/_EditRights.cshtml", model);
        }

        /// <summary>
        /// view partial view
        /// </summary>
        /// <param name="sectionId">section identifier</param>
        /// <param name="multiSelectedSectionsIds">multiSelectedSectionsIds</param>
        /// <returns>ReplaceAllRights partial view</returns>
        [Require("multiSelectedSectionsIds")]
        public ActionResult ReplaceAllSectionRights(int sectionId, string multiSelectedSectionsIds = "")
        {
            // sectionId is the section being edited. An empty multiSelectedSectionsIds means one
            // section, and a non-empty value means several sections chosen in multi-edit, each
            // with its own help page.
            ReplaceAllRightsModel model = new ReplaceAllRightsModel(sectionId);
            model.SectionsIds = multiSelectedSectionsIds;
            this.ViewBag.HelpUrl = string.IsNullOrEmpty(multiSelectedSectionsIds) ? Help.GetUrl("list-of-windows/mimerex-webapp/administration/service-desk/service/detail/rewrite-service-authorization") : Help.GetUrl("list-of-windows/mimerex-webapp/administration/service-desk/service/multi-edit/authorization");
            return this.PartialView("~/Views/Rights/_ReplaceAllRights.cshtml", model);
        }

        /// <summary>
        /// replace rights of sections with rights of the model section
        /// </summary>
        /// <param name="model">model</param>
        /// <returns>html response</returns>
        [HttpPost, ValidateAntiForgeryToken, Require("ModelSectionId")]
        public ActionResult ReplaceAllSectionRights(ReplaceAllRightsModel model)
        {
            // The same help choice as the GET is made from the posted SectionsIds, so an error
            // re-render shows the right help link.
            this.ViewBag.HelpUrl = string.IsNullOrEmpty(model.SectionsIds) ? Help.GetUrl("list-of-windows/mimerex-webapp/administration/service-desk/service/detail/rewrite-service-authorization") : Help.GetUrl("list-of-windows/mimerex-webapp/administration/service-desk/service/multi-edit/authorization");
            // ModelSectionId is the source section whose rights are copied, and 0 means none was
            // chosen.
            if (model.ModelSectionId == 0)
            {
                this.ModelState.AddModelError("ModelSectionId", Localization.ChooseSection);
                return this.PartialView("~/Views/Rights/_ReplaceAllRights.cshtml", model);
            }

            try
            {
                // Overwrites the rights of the target section, or of the listed sections, with
                // those of the source section. Unlike EditRight, any exception is caught and shown
                // as a form error.
                SectionRight.ReplaceAllRights(model.ModelSectionId, model.SectionId, model.SectionsIds);
                return this.Json(Success);
            }
            catch (Exception e)
            {
                this.ModelState.AddModelError("", e.Message);
                return this.PartialView("~/Views/Rights/_ReplaceAllRights.cshtml", model);
            }
        }

        /// <summary>
        /// delete rights of multiple sections
        /// </summary>
        /// <param name="sectionsIds">sections identifiers</param>
        /// <returns>html response</returns>
        [HttpPost, ValidateAntiForgeryToken]
        public ActionResult MultipleSectionsRightsDelete(string sectionsIds)
        {
            // A null or empty list skips the delete. Either way the browser is redirected to the
            // sections list rather than given JSON, so this action expects a plain form post.
            if (!string.IsNullOrEmpty(sectionsIds))
            {
                SectionRight.DeleteRightsBySectionIds(sectionsIds);
            }
            return this.RedirectToAction("Index", "Sections");
        }
    }
}
