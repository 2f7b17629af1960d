/*
 * Serves the administration pages for SLAs and for SLA rights, which are assignments between
 * service desk sections and users or roles. Page actions fill ViewBag.Navigation and
 * ViewBag.HelpUrl, then render a view from a model built from the request ids. Posting actions
 * first validate the input and add ModelState errors. When the input is valid they hand the model
 * to SectionRight for storage and reply with JSON; when it is not, they render the same partial
 * again with the errors. The integer Type set in CreateSlasRight and EditSlaRight travels with the
 * posted model and chooses which help page, validation rule and model subtype apply. Several
 * actions replace the class-level role list with their own.
 */
using System;
using System.Collections.Generic;
using System.Web;
using System.Web.Mvc;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Slas;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Attributes;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Commands;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Sections;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Controllers.Admin
{
    /// <summary>
    /// SlasController class
    /// </summary>
    [AccessAuthorize(Roles = "Administrator, SectionAdmin, SettingsManager", RequiredModules = AccessAuthorizeAttribute.ModulesCombination.SD)]
    public class SlasController : Infrastructure.Controller
    {
        public SlasController()
            : base(SiteIds.Slas, AppIds.Admin) { }

        /// <summary>
        /// List of SLAs
        /// </summary>
        public ActionResult Index()
        {
            ViewBag.Navigation = CommandsWrapper.SetCommands(CommandsForPage.SlasIndex);
            ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/administration/service-desk/sla");

            return View(new SlasModel());
        }

        /// <summary>
        /// Get detail SLA
        /// </summary>
        /// <param name="SlaId"></param>
        /// <returns></returns>
        public ActionResult GetDetail(int SlaId)
        {
            var slaDetail = SlaDetailsModel.Get(SlaId);
            return PartialView("~/Views/Sla/_Detail.cshtml", slaDetail);
        }

        /// <summary>
        /// For section
        /// </summary>
        public ActionResult SectionSlas(int sectionId)
        {
            ViewBag.Navigation = CommandsWrapper.SetCommands(CommandsForPage.SectionSlasRightsIndex, sectionId);
            ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/administration/service-desk/service/detail/sla");

            // The view is named in full because it does not match the action name; the model is
            // built from the section id alone.
            return View("~/Views/Slas/SectionSlasRights.cshtml", new SectionSlasRightsModel(sectionId));
        }

        /// <summary>
        /// For user
        /// </summary>
        [OverrideAuthorization]
        [AccessAuthorize(Roles = "Administrator, SettingsManager, ContactManager", RequiredModules = AccessAuthorizeAttribute.ModulesCombination.SD)]
        public ActionResult UserSlas(int userId)
        {
            ViewBag.Navigation = CommandsWrapper.SetCommands(CommandsForPage.SlasRightsIndex);
            ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/administration/users/detail/sla");

            // User and role pages share one view; the boolean passed to SlasRightsModel tells them
            // apart, true here for a user id.
            return View("~/Views/Slas/SlasRights.cshtml", new SlasRightsModel(userId, true));
        }

        /// <summary>
        /// For role
        /// </summary>
        [OverrideAuthorization]
        [AccessAuthorize(Roles = "Administrator, SettingsManager", RequiredModules = AccessAuthorizeAttribute.ModulesCombination.SD)]
        public ActionResult RoleSlas(int roleId)
        {
            ViewBag.Navigation = CommandsWrapper.SetCommands(CommandsForPage.SlasRightsIndex);
            ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/administration/groups/detail/sla");

            // Same view as UserSlas, with false so that SlasRightsModel reads the id as a role id.
            return View("~/Views/Slas/SlasRights.cshtml", new SlasRightsModel(roleId, false));
        }

        /// <summary>
        /// Remove slas right
        /// </summary>
        /// <param name="rulesIds"></param>
        [OverrideAuthorization]
        [AccessAuthorize(Roles = "Administrator, SettingsManager, ContactManager, SectionAdmin", RequiredModules = AccessAuthorizeAttribute.ModulesCombination.SD)]
        [HttpPost, ValidateAntiForgeryToken]
        public ActionResult RemoveSlasRights(string rulesIds)
        {
            // A null or empty id list skips the delete. The action still returns Json(1), so the
            // client gets the same reply whether or not anything was removed.
            if (!String.IsNullOrEmpty(rulesIds))
            {
                SectionRight.DeleteSlaRights(rulesIds);
            }
            return Json(1);
        }

        /// <summary>
        /// Create slas right
        /// </summary>
        /// <param name="type">1 = sections, 2 = users, 3 = role</param>
        [OverrideAuthorization]
        [AccessAuthorize(Roles = "Administrator, SettingsManager, ContactManager, SectionAdmin", RequiredModules = AccessAuthorizeAttribute.ModulesCombination.SD)]
        public ActionResult CreateSlasRight(int Id, int type)
        {
            EditSlaRightsModel model;
            // Only type 1 loads a section-side model, through GetRight(0), and stores the id as
            // the section. Any other value, including ones outside 2 and 3, creates a user-or-role
            // model.
            if (type == 1)
            {
                model = EditSlaRightsModel.GetRight(0);
                ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/administration/service-desk/service/detail/sla-assignment");
                model.liHdSectionId = Id;
            }
            else if (type == 2)
            {
                model = new EditSlaRightsUserOrRoleModel();
                ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/administration/users/detail/sla-sla");
                model.liSlaRightsPersonId = Id;
            }
            else
            {
                // Every type other than 1 or 2 lands here and treats Id as a role id.
                model = new EditSlaRightsUserOrRoleModel();
                ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/administration/groups/detail/sla-sla");
                model.liSlaRightsRoleId = Id;
            }
            // New rights start with the default flag set. Type is stored on the model so that the
            // posted form comes back to EditSlaRight with the same branch.
            model.bSlaRightsDefault = true;
            model.Type = type;

            return PartialView("~/Views/Slas/_EditSlaRights.cshtml", model);
        }

        /// <summary>
        /// Edit sla right
        /// </summary>
        public ActionResult EditSlaRight(int Id)
        {
            // Editing an existing right always opens in the section-side form, so the POST applies
            // the type 1 validation to it.
            var model = EditSlaRightsModel.GetRight(Id);
            model.Type = 1;
            ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/administration/service-desk/service/detail/sla-assignment");
            return PartialView("~/Views/Slas/_EditSlaRights.cshtml", model);
        }

        /// <summary>
        /// Post :: Edit sla right
        /// </summary>
        [HttpPost, ValidateAntiForgeryToken]
        public ActionResult EditSlaRight(EditSlaRightsModel model)
        {
            // A Type outside 1–3 leaves HelpUrl unset, but the rest of the POST still runs.
            switch (model.Type)
            {
                case 1: 
                    ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/administration/service-desk/service/detail/sla-assignment");
                    break;
                case 2: 
                    ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/administration/users/detail/sla-sla");
                    break;
                case 3: 
                    ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/administration/groups/detail/sla-sla");
                    break;
            }

            // A section-side right needs a target. For example, PersonsIds "", RolesIds null and
            // SectionRightsMemberId 0 add an error under SectionRightsMemberId, while any
            // non-empty id list or a non-zero member id passes.
            if (model.Type == 1 && String.IsNullOrEmpty(model.PersonsIds)  && String.IsNullOrEmpty(model.RolesIds) && model.SectionRightsMemberId == 0)
            {
                ModelState.AddModelError("SectionRightsMemberId", Resources.Localization.ChooseUserOrRole);
            }
            // User and role rights need at least one section instead; the error key matches the
            // sections grid in the partial so that the message shows there.
            if (model.Type != 1 && String.IsNullOrEmpty(model.SectionIds))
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
                    // The binder always builds the base EditSlaRightsModel. Mapping it onto
                    // EditSlaRightsUserOrRoleModel gives the partial the same subtype that
                    // CreateSlasRight produced, with the posted values and the ModelState errors
                    // kept.
                    var userOrRoleModel = new EditSlaRightsUserOrRoleModel();
                    model = AutoMapperConfig.Configuration.CreateMapper().Map<EditSlaRightsModel, EditSlaRightsUserOrRoleModel>(model, userOrRoleModel);
                    return PartialView("~/Views/Slas/_EditSlaRights.cshtml", model);
                }
            }

            // Runs only after every check above has passed; the client reads the Json(1) reply as
            // success.
            SectionRight.AddOUpdateSlaRight(model);

            return Json(1);
        }

        /// <summary>
        /// Replace sla rights
        /// </summary>		
        [Require("Id")]
        public ActionResult ReplaceSlasRights(int Id, string multiSelectedSectionsIds = "")
        {
            // An empty multiSelectedSectionsIds means a single section opened from its detail
            // page. A non-empty list means a multi-edit of several sections, and the help link
            // follows that choice.
            var model = new ReplaceAllRightsModel(Id);
            model.SectionsIds = multiSelectedSectionsIds;
            ViewBag.HelpUrl = String.IsNullOrEmpty(model.SectionsIds) ?
                Help.GetUrl("list-of-windows/mimerex-webapp/administration/service-desk/service/detail/rewrite-sla-authorization") :
                Help.GetUrl("list-of-windows/mimerex-webapp/administration/service-desk/service/multi-edit/sla");

            return PartialView("~/Views/Slas/_ReplaceSlaRights.cshtml", model);
        }

        [HttpPost, ValidateAntiForgeryToken]
        [Require("SectionId")]
        public ActionResult ReplaceSlasRights(ReplaceAllRightsModel model)
        {
            // The same empty or non-empty rule picks the help link on the POST, because the form
            // sends SectionsIds back.
            ViewBag.HelpUrl = String.IsNullOrEmpty(model.SectionsIds) ?
                Help.GetUrl("list-of-windows/mimerex-webapp/administration/service-desk/service/detail/rewrite-sla-authorization") :
                Help.GetUrl("list-of-windows/mimerex-webapp/administration/service-desk/service/multi-edit/sla");

            // Overwriting from the requesters of another service needs that source section; 0
            // means none was chosen, so the form is shown again before anything is changed.
            if (model.ReplaceRights == ReplaceAllRightsModel.ReplaceMethod.OverwriteByRequestersOfService && model.ModelSectionId == 0)
            {
                ModelState.AddModelError("ModelSectionId", Resources.Localization.ChooseSection);
                return PartialView("~/Views/Slas/_ReplaceSlaRights.cshtml", model);
            }

            try
            {
                SectionRight.ReplaceSlaRights(model);
                return Json(new { Success = true });
            }
            catch (Mimerex.API.SD.Exceptions.InheritanceException ex)
            {
                return Json(new { Success = false, Message = ex.Message });
            }
            catch (Exception ex)
            {
                ModelState.AddModelError("", ex.Message);
                return PartialView("~/Views/Slas/ReplaceSlaRights.cshtml", model);
            }
        }
    }
}
