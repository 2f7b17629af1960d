/*
 * Creates, edits and deletes asset link types for the listed roles when AM with configuration
 * management is licensed. Storage is handled by a LinkTypesModel that the constructor creates.
 * After each successful save or delete, the shared relation-type cache in ObjectRelationService is
 * invalidated so that later reads pick up the change. The edit form posts back with an isPopup
 * flag, and a successful save redirects to the empty popup page.
 */
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Attributes;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Admin.LinkTypes;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Commands;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;
using Mimerex.ServiceDesk.ServiceDeskWebApp.ViewModels.Admin;
using System.Web.Mvc;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Service.AM.Implementation;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Controllers.Admin
{
    /// <summary>
    /// Controller pro správu typů vazebu.
    /// </summary>
    [AccessAuthorize(Roles = "AssetRelationsManager, Administrator, AssetAdministrator, SettingsManager", RequiredModules = AccessAuthorizeAttribute.ModulesCombination.AMandConfigurationManagement)]
    public class LinkTypeController : Infrastructure.Controller
    {
        /// <summary>
        /// Created in the constructor, so each controller instance works with its own model.
        /// </summary>
        private LinkTypesModel linkTypesModel;

        /// <summary>
        /// Výchozí konstruktor
        /// </summary>
        public LinkTypeController()
            : base(SiteIds.LinkTypes, AppIds.Admin)
        {
            this.linkTypesModel = new LinkTypesModel();
        }


        /// <summary>
        /// View pro úpravu typu vazby.
        /// </summary>
        /// <param name="id">ID typu vazby</param>
        public ActionResult Edit(int? id)
        {
            // Without an id, the empty view model stands for a new link type. With an id, it is
            // replaced by one loaded from the stored type, and the help link switches to the edit
            // page.
            EditLinkTypeViewModel vm = new EditLinkTypeViewModel();
            if (id.HasValue)
            {
                vm = this.linkTypesModel.ToEditLinkTypeViewModel(id.Value);
                ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/administration/asset-management/link-types/edit");
            }
            else
            {
                ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/administration/asset-management/link-types/new");
            }

            ViewBag.Navigation = CommandsWrapper.SetCommands(CommandsForPage.OnlySubmitOk);
            return View("~/Views/Admin/LinkType/Edit.cshtml", vm);
        }

        /// <summary>
        /// Metoda pro vytvoření / úpravu typu vazby.
        /// </summary>
        [HttpPost]
        [ValidateAntiForgeryToken]
        public ActionResult Edit(EditLinkTypeViewModel model, bool isPopup)
        {
            if (string.IsNullOrEmpty(model.BeginName))
            {
                ModelState.AddModelError("BeginName", Localization.FillInThisField);
            }

            // EndName is mandatory only for directional types, while BeginName is always required.
            if (model.Directional && string.IsNullOrEmpty(model.EndName))
            {
                ModelState.AddModelError("EndName", Localization.FillInThisField);
            }

            if (!ModelState.IsValid)
            {
                // On validation errors the form is shown again with the posted values. The popup
                // flag is kept and the main navigation is hidden.
                ViewBag.isPopup = isPopup;
                ViewBag.NoNav = true;
                ViewBag.Navigation = CommandsWrapper.SetCommands(CommandsForPage.OnlySubmitOk);
                return View("~/Views/Admin/LinkType/Edit.cshtml", model);
            }

            // AffectsNodeHealth survives only for directional types when service desk activation
            // is on. Otherwise it is forced to false, whatever the form sent.
            if (!model.Directional || !Infrastructure.ActivationHelper.IsSdActivated)
            {
                model.AffectsNodeHealth = false;
            }

            this.linkTypesModel.CreateOrUpdate(model);
            // This runs after the save so the cached relation types do not keep serving the
            // previous definition.
            ObjectRelationService.InvalidateRelationTypesCache();

            return RedirectToAction("Index", "PopupEmpty");
        }

        /// <summary>
        /// Metoda pro smazání typu vazby.
        /// </summary>
        [HttpPost]
        public ActionResult Delete(int id)
        {
            // Any exception from the delete or the cache invalidation is reported as AjaxResponse
            // false. The exception details are not passed to the client.
            try
            {
                this.linkTypesModel.Delete(id);
                ObjectRelationService.InvalidateRelationTypesCache();
                return Json(new AjaxResponse<bool>(true));
            }
            catch (System.Exception)
            {
                return Json(new AjaxResponse<bool>(false));
            }
        }
    }
}
