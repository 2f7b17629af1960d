/*
 * MVC controller for the SLA administration screens and for the SLA access rights that link
 * help-desk sections to users or roles. The full pages set navigation commands and a help link
 * before they render their view. The dialog actions return partial views, and they answer with
 * Json(1) once a save succeeds, so the client can tell success apart from a re-rendered form. A
 * numeric Type travels in the edit model from CreateSlasRight to the POST of EditSlaRight: 1 means
 * the section context, 2 the user context, and any other value the role context. Type picks the
 * help link, the model class and the validation rules.
 */
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Commands;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Roles;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Sections;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Slas;
using System;
using System.Web;
using System.Web.Mvc;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Controllers
{
    /// <summary>
    /// These roles and the SD module requirement guard every action, except where an action carries
    /// OverrideAuthorization and its own AccessAuthorize role list.
    /// </summary>
    [AccessAuthorize(Roles = "Administrator, SectionAdmin, SettingsManager", RequiredModules = AccessAuthorizeAttribute.ModulesCombination.SD)]
    public class SlasController : Infrastructure.Controller
    {
        public SlasController() : base(SiteIds.Slas, AppIds.Admin) { }

        public ActionResult Index()
        {
            ViewBag.Navigation = CommandsWrapper.SetCommands(CommandsForPage.SlasIndex, null, null);
            ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/administration/service-desk/sla");
            return View(new SlasModel());
        }
        
        public ActionResult GetDetail(int SlaId)
        {
            SlaDetailsModel model = SlaDetailsModel.Get(SlaId);
            return PartialView("~/Views/Sla/_Detail.cshtml", model);
        }

        public ActionResult SectionSlas(int sectionId)
        {
            ViewBag.Navigation = CommandsWrapper.SetCommands(CommandsForPage.SectionSlasRightsIndex, null, null);
            ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/administration/service-desk/service/detail/sla");
            return View("~/Views/Slas/SectionSlasRights.cshtml", new SectionSlasRightsModel(sectionId));
        }

        [OverrideAuthorization]
        [AccessAuthorize(Roles = "Administrator, SettingsManager, ContactManager")]
        public ActionResult UserSlas(int userId)
        {
            ViewBag.Navigation = CommandsWrapper.SetCommands(CommandsForPage.SlasRightsIndex, null, null);
            ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/administration/users/detail/sla");
            // The user and role pages share SlasRightsModel and the same view; the second argument
            // is true here for a user id and false in RoleSlas for a role id.
            return View("~/Views/Slas/SlasRights.cshtml", new SlasRightsModel(userId, true));
        }

        [OverrideAuthorization]
        [AccessAuthorize(Roles = "Administrator, SettingsManager")]
        public ActionResult RoleSlas(int roleId)
        {
            ViewBag.Navigation = CommandsWrapper.SetCommands(CommandsForPage.SlasRightsIndex, null, null);
            ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/administration/groups/detail/sla");
            return View("~/Views/Slas/SlasRights.cshtml", new SlasRightsModel(roleId, false));
        }

        [OverrideAuthorization]
        [AccessAuthorize(Roles = "Administrator, SettingsManager, ContactManager, SectionAdmin")]
        [HttpPost]
        [ValidateAntiForgeryToken]
        public ActionResult RemoveSlasRights(string rulesIds)
        {
            // A null or empty id list skips the delete, but the action still reports success with
            // Json(1).
            if (!string.IsNullOrEmpty(rulesIds))
            {
                SectionRight.DeleteSlaRights(rulesIds);
            }

            return Json(1);
        }

        [OverrideAuthorization]
        [AccessAuthorize(Roles = "Administrator, SettingsManager, ContactManager, SectionAdmin")]
        public ActionResult CreateSlasRight(int Id, int type)
        {
            EditSlaRightsModel model;
            // In the section context, the blank model comes from GetRight(0) with the section
            // preset. In the user and role contexts, an EditSlaRightsUserOrRoleModel is created
            // and stored in the base-typed variable, with the person or the role preset.
            if (type == 1)
            {
                model = EditSlaRightsModel.GetRight(0);
                ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/administration/service-desk/service/detail/sla-authorization");
                model.liHdSectionId = Id;
            }
            else if (type == 2)
            {
                model = new EditSlaRightsUserOrRoleModel();
                ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/administration/users/detail/sla_sla");
                model.liSlaRightsPersonId = Id;
            }
            else
            {
                model = new EditSlaRightsUserOrRoleModel();
                ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/administration/groups/detail/sla_sla");
                model.liSlaRightsRoleId = Id;
            }

            // New rights start with both the default flag and the access flag on. Type is stored
            // on the model so that the posted form keeps its context.
            model.bSlaRightsDefault = model.bSlaRightsAccess = true;
            model.Type = type;

            return PartialView("~/Views/Slas/_EditSlaRights.cshtml", model);
        }

        public ActionResult EditSlaRight(int Id)
        {
            EditSlaRightsModel model = EditSlaRightsModel.GetRight(Id);
            // Editing an existing right always opens it in the section context, type 1.
            model.Type = 1;

            ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/administration/service-desk/service/detail/sla-authorization");

            return PartialView("~/Views/Slas/_EditSlaRights.cshtml", model);
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public ActionResult EditSlaRight(EditSlaRightsModel model)
        {
            // A Type outside 1 to 3 matches no case and leaves HelpUrl unset.
            switch (model.Type)
            {
                case 1:
                    ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/administration/service-desk/service/detail/sla-authorization");
                    break;
                case 2:
                    ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/administration/users/detail/sla-sla");
                    break;
                case 3:
                    ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/administration/groups/detail/sla-sla");
                    break;
            }
            // In the section context the right must name at least one person, one role or a member
            // id. In the other contexts, checked just below, at least one section must be chosen.
            if (model.Type == 1 && string.IsNullOrEmpty(model.PersonsIds) && string.IsNullOrEmpty(model.RolesIds) && model.SectionRightsMemberId == 0)
            {
                ModelState.AddModelError("SectionRightsMemberId", Resources.Localization.ChooseUserOrRole);
            }

            if (model.Type != 1 && string.IsNullOrEmpty(model.SectionIds))
            {
                ModelState.AddModelError("sectionsGrid", Resources.Localization.ChooseHdSection);
            }

            if (!ModelState.IsValid)
            {
                if (model.Type == 1)
                {
                    return PartialView("~/Views/Slas/_EditSlaRights.cshtml", model);
                }
                else
                {
                    // Model binding gives the base EditSlaRightsModel. Its values are therefore
                    // mapped onto a new EditSlaRightsUserOrRoleModel, so that the re-rendered form
                    // in the user or role context gets that derived type again.
                    EditSlaRightsUserOrRoleModel rightsUserOrRoleModel = new EditSlaRightsUserOrRoleModel();

                    model = AutoMapperConfig.Configuration.CreateMapper().Map<EditSlaRightsModel, EditSlaRightsUserOrRoleModel>(model, rightsUserOrRoleModel);

                    return PartialView("~/Views/Slas/_EditSlaRights.cshtml", model);
                }
            }

            // This line is reached only after validation passes. It adds or updates the right, and
            // Json(1) then tells the dialog to close.
            SectionRight.AddOUpdateSlaRight(model);

            return Json(1);
        }
        
        [Require("Id")]
        public ActionResult ReplaceSlasRights(int Id, string multiSelectedSectionsIds = "")
        {
            ReplaceAllRightsModel model = new ReplaceAllRightsModel(Id);

            // An empty multiSelectedSectionsIds means the dialog was opened for one section. A
            // non-empty value means a multi-section edit, and the help link below follows that
            // choice.
            model.SectionsIds = multiSelectedSectionsIds;

            ViewBag.HelpUrl = string.IsNullOrEmpty(model.SectionsIds) ? Help.GetUrl("list-of-windows/mimerex-webapp/administration/service-desk/service/detail/rewrite-sla-authorization") : Help.GetUrl("list-of-windows/mimerex-webapp/administration/service-desk/service/multi_edit/sla");

            return PartialView("~/Views/Slas/_ReplaceSlaRights.cshtml", model);
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        [Require("SectionId")]
        public ActionResult ReplaceSlasRights(ReplaceAllRightsModel model)
        {
            ViewBag.HelpUrl = string.IsNullOrEmpty(model.SectionsIds) ? Help.GetUrl("list-of-windows/mimerex-webapp/administration/service-desk/service/detail/rewrite-sla-authorization") : Help.GetUrl("list-of-windows/mimerex-webapp/administration/service-desk/service/multi_edit/sla");

            // A ModelSectionId of zero means no source section was chosen. The form is then
            // returned with an error and SectionRight is not called.
            if (model.ModelSectionId == 0)
            {
                ModelState.AddModelError("ModelSectionId", Resources.Localization.ChooseSection);
                return PartialView("~/Views/Slas/_ReplaceSlaRights.cshtml", model);
            }

            try
            {
                SectionRight.ReplaceSlaRights(model);
                return Json(1);
            }
            catch (Exception ex)
            {
                // If the replace throws, its message is shown as an error for the whole model and
                // the form is rendered again in place of the success result.
                ModelState.AddModelError("", ex.Message);
                return PartialView("~/Views/Slas/ReplaceSlaRights.cshtml", model);
            }
        }
    }
}
