/*
 * Serves the admin dialog for a single asset-management icon. Create and the GET Edit render the
 * same _Edit partial: Create builds it from posted upload data, and the GET Edit builds it from a
 * stored icon. The POST Edit validates the form, stores the icon and signals success as JSON.
 * IconNameAlreadyExist lets the client look up a name before saving, and the class attribute
 * limits every action to the listed roles with the AM module.
 */
using Mimerex.API.Common.Model.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Admin.AMIcons;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Service;
using Mimerex.ServiceDesk.ServiceDeskWebApp.ViewModels.Admin;
using System.Collections.Generic;
using System.Web.Mvc;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Controllers
{
    [AccessAuthorize(Roles = "Administrator, AssetAdministrator", RequiredModules = AccessAuthorizeAttribute.ModulesCombination.AM)]
    public class AMIconController : Infrastructure.Controller
    {
        private readonly IIconService iconService;

        public AMIconController(IIconService iconService) : base(SiteIds.AMIcons, AppIds.Admin)
        {
            this.iconService = iconService;
        }

        [HttpPost]
        public ActionResult Create(string name, IEnumerable<string> files, int? id = null, bool wasConverted = false)
        {
            // Nothing is stored here. The posted name, file list, optional id and conversion flag
            // only seed the form, which the POST Edit later saves.
            var model = new AMIconEditViewModel(name, files, id, wasConverted);
            ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/administration/asset-management/am-icons/icon");
            return PartialView("~/Views/Admin/AMIcon/_Edit.cshtml", model);
        }

        public ActionResult Edit(int? id)
        {
            var iconModel = new AMIconModel(id.Value);
            var model = iconModel.GetViewModel();
            ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/administration/asset-management/am-icons/icon");
            return PartialView("~/Views/Admin/AMIcon/_Edit.cshtml", model);
        }

        public ActionResult IconNameAlreadyExist(string name)
        {
            var icon = iconService.GetByName(name);
            // Returns 0 when no icon has this name and the existing icon's id otherwise. AllowGet
            // is needed because MVC refuses JSON responses to GET requests by default.
            var id = icon == null ? 0 : icon.intIconId;
            return Json(id, JsonRequestBehavior.AllowGet);
        }

        [HttpPost]
        public ActionResult Edit(AMIconEditViewModel model)
        {
            ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/administration/asset-management/am-icons/icon");

            if (ModelState.IsValid)
            {
                tblIcon icon = model.ToDbModel();
                if (model.WasConverted)
                {
                    // Icon data flagged as converted passes through the service once more before
                    // it is stored.
                    icon.oleIcon = iconService.EditIconAfterConversion(icon.oleIcon);
                }

                iconService.CreateOrUpdate(icon);
                // The cached object icons are dropped after the write so that later reads load the
                // new data.
                CacheParams.ObjectIcons.InvalidateCache();
            }
            else
            {
                // On failed validation the partial is returned with the posted model so the dialog
                // shows its errors. A successful save returns JSON 1 instead.
                return PartialView("~/Views/Admin/AMIcon/_Edit.cshtml", model);
            }

            return Json(1);
        }
    }
}
