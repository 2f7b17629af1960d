/*
 * Creates, edits and deletes relation link types through a LinkTypesModel created for each
 * controller instance. The GET Edit shows a blank form when no id is given and a filled one
 * otherwise, and chooses the matching help page. The POST Edit validates the names, normalises the
 * health flag, saves the type, clears the relation type cache and redirects to an empty popup
 * page. Delete also clears that cache and answers with an AjaxResult of true or false.
 */
using Mimerex.API.Common.Customization.AM;
using Mimerex.API.Common.Model.Database;
using Mimerex.API.Common.Model.FilterSort;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Admin.LinkTypes;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Commands;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Service.Implementation;
using Mimerex.ServiceDesk.ServiceDeskWebApp.ViewModels.Admin;
using System;
using System.Web.Mvc;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Controllers
{
    [AccessAuthorize(Roles = "AssetRelationsManager, Administrator, AssetAdministrator", RequiredModules = AccessAuthorizeAttribute.ModulesCombination.AMandConfigurationManagement)]
    public class LinkTypeController : Infrastructure.Controller
    {
        private LinkTypesModel linkTypesModel;

        public LinkTypeController() : base(SiteIds.LinkTypes, AppIds.Admin)
        {
            linkTypesModel = new LinkTypesModel();
        }

        public ActionResult Edit(int? id)
        {
            EditLinkTypeViewModel model = new EditLinkTypeViewModel();

            if (id.HasValue)
            {
                model = linkTypesModel.ToEditLinkTypeViewModel(id.Value);
                ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/administration/asset-management/link-types/edit");
            }
            else
            {
                ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/administration/asset-management/link-types/new");
            }

            ViewBag.Navigation = CommandsWrapper.SetCommands(CommandsForPage.OnlySubmitOk);

            return View("~/Views/Admin/LinkType/Edit.cshtml", model);
        }

        [HttpPost, ValidateAntiForgeryToken]
        public ActionResult Edit(EditLinkTypeViewModel model, bool isPopup)
        {
            // BeginName is always required, while EndName is only required for directional types,
            // so an empty EndName on a non-directional type passes.
            if (string.IsNullOrEmpty(model.BeginName))
                ModelState.AddModelError("BeginName", Localization.FillInThisField);
            if (model.Directional && string.IsNullOrEmpty(model.EndName))
                ModelState.AddModelError("EndName", Localization.FillInThisField);

            if (!ModelState.IsValid)
            {
                // On error the form is shown again with its popup state and no navigation, keeping
                // only the OK submit command.
                ViewBag.isPopup = isPopup;
                ViewBag.NoNav = true;
                ViewBag.Navigation = CommandsWrapper.SetCommands(CommandsForPage.OnlySubmitOk);
                return View("~/Views/Admin/LinkType/Edit.cshtml", model);
            }

            // AffectsNodeHealth is kept only for directional types when the SD activation check
            // passes. For example, a non-directional type posted with the flag set is saved with
            // it false.
            if (!model.Directional || !ActivationHelper.IsSdActivated)
                model.AffectsNodeHealth = false;

            linkTypesModel.CreateOrUpdate(model);
            // The relation types cache is cleared after the save so that later lookups pick up the
            // change.
            ObjectRelationService.InvalidateRelationTypesCache();
            return RedirectToAction("Index", "PopupEmpty");
        }

        [HttpPost]
        public ActionResult Delete(int id)
        {
            try
            {
                linkTypesModel.Delete(id);
                ObjectRelationService.InvalidateRelationTypesCache();
                return Json(new AjaxResult<bool>(true));
            }
            catch (Exception)
            {
                // Any failure during the delete, whatever its cause, returns false instead of
                // throwing.
                return Json(new AjaxResult<bool>(false));
            }
        }
    }
}
