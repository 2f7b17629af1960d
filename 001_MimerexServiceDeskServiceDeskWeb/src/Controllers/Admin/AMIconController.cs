/*
 * Backs the asset-management icon edit dialog for users with one of the listed roles and the AM
 * module. Create and the GET Edit both render the same _Edit partial. Create builds it from values
 * posted by the client, and the GET Edit builds it from an AMIconModel loaded by id.
 * IconNameAlreadyExist lets the client check a name before saving. The POST Edit validates the
 * form, reprocesses converted icon data when flagged, saves through the icon service and clears
 * the cached object icons.
 */
using System.Collections.Generic;
using System.Web.Mvc;
using Mimerex.API.Common.Model.Database;
using Mimerex.API.Common.Model.Enums;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Attributes;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Admin.AMIcons;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Commands;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Service.AM;
using Mimerex.ServiceDesk.ServiceDeskWebApp.ViewModels.Admin;


namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Controllers.Admin
{
    [AccessAuthorize(
        Roles = "Administrator, AssetAdministrator, SettingsManager",
        RequiredModules = AccessAuthorizeAttribute.ModulesCombination.AM)]
    public class AMIconController : Infrastructure.Controller
    {
        private readonly IIconService iconService;

        public AMIconController(IIconService iconService) : base(SiteIds.AMIcons, AppIds.Admin)
        {
            this.iconService = iconService;            
        }

        #region Controller actions

        [HttpPost]
        public ActionResult Create(string name, IEnumerable<string> files, int? id = null, bool wasConverted = false)
        {
            // Nothing is read from the database here; the view model comes only from the posted
            // name, file list, optional id and conversion flag.
            var viewmodel = new AMIconEditViewModel(name, files, id, wasConverted);
            ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/administration/asset-management/am-icons/icon");
            return PartialView("~/Views/Admin/AMIcon/_Edit.cshtml", viewmodel);
        }

        public ActionResult Edit(int? id)
        {
            var model = new AMIconModel(id.Value);
            var viewmodel = model.GetViewModel();
            ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/administration/asset-management/am-icons/icon");
            return PartialView("~/Views/Admin/AMIcon/_Edit.cshtml", viewmodel);
        }

        public ActionResult IconNameAlreadyExist (string name)
        {
            var icon = iconService.GetByName(name);
            // The reply is the matching icon's id, or 0 when no icon has that name, so any nonzero
            // value means the name is already taken.
            int result = (icon != null) ? icon.intIconId : 0;
            return Json(result, JsonRequestBehavior.AllowGet);
        }

        [HttpPost]
        public ActionResult Edit(AMIconEditViewModel model)
        {
            ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/administration/asset-management/am-icons/icon");
            int result = 0;
            if (ModelState.IsValid)
            {                                
                tblIcon icon = model.ToDbModel();

                // Only icons flagged as converted have their oleIcon data passed through
                // EditIconAfterConversion before the save.
                if (model.WasConverted)
                {
                    icon.oleIcon = iconService.EditIconAfterConversion(icon.oleIcon);                  
                }

                result = iconService.CreateOrUpdate(icon);
                
                // Clears the cached object icons after a save so later lookups don't return the
                // old set.
                CacheParams.ObjectIcons.InvalidateCache();
            }
            else
            {
                // An invalid form gets the _Edit partial back as HTML with its validation errors.
                // A valid one gets JSON holding the CreateOrUpdate result, so the caller must
                // handle both response types.
                return PartialView("~/Views/Admin/AMIcon/_Edit.cshtml", model);
            }
            return Json(result);
        }

        #endregion
    }
}
