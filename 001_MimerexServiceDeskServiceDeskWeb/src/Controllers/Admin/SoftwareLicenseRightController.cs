/*
 * Serves the admin dialog for software license rights, limited to the Administrator or
 * SettingsManager roles with the AM module combination. Create and the GET Edit render one shared
 * partial view, with a new or loaded model. The posted Edit checks the member id, saves through
 * CreateOrUpdate and answers JSON 1, or re-renders the partial with its errors. Remove deletes
 * every numeric id in a comma-separated list.
 */
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Attributes;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;
using System;
using System.Net;
using System.Web;
using System.Web.Mvc;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Controllers.Admin
{
    [AccessAuthorize(Roles = "Administrator,SettingsManager", RequiredModules = AccessAuthorizeAttribute.ModulesCombination.AM)]
    public class SoftwareLicenseRightController : Infrastructure.Controller
    {
        const string EditHelpUrl = "list-of-windows/mimerex-webapp/administration/asset-management/software-licenses-security/item";

        public SoftwareLicenseRightController()
            : base(SiteIds.SoftwareLicenseSecurity, AppIds.Admin)
        {
        }

        public ActionResult Create()
        {
            var model = new SoftwareLicenseRightModel();
            ViewBag.HelpUrl = Help.GetUrl(EditHelpUrl);
            return PartialView("~/Views/SoftwareLicenseSecurity/_EditSoftwareLicenseRight.cshtml", model);
        }

        public ActionResult Edit(int id)
        {
            var model = SoftwareLicenseRightModel.Get(id);
            ViewBag.HelpUrl = Help.GetUrl(EditHelpUrl);
            return PartialView("~/Views/SoftwareLicenseSecurity/_EditSoftwareLicenseRight.cshtml", model);
        }

        [HttpPost]
        public ActionResult Edit(SoftwareLicenseRightModel model)
        {
            // A MemberId of zero or below counts as not chosen; keying the error to "MemberId"
            // lets the view show it beside that field.
            if (model.MemberId <= 0)
                ModelState.AddModelError("MemberId", Localization.FieldIsMandatory2);

            if (ModelState.IsValid)
            {
                model.CreateOrUpdate();
                // A JSON 1 tells the caller the save worked, while a returned partial means
                // validation failed.
                return Json(1);
            }
            // The help link is set again because ViewBag is not carried over from the GET request
            // that first rendered the partial.
            ViewBag.HelpUrl = Help.GetUrl(EditHelpUrl);
            return PartialView("~/Views/SoftwareLicenseSecurity/_EditSoftwareLicenseRight.cshtml", model);
        }

        [HttpPost]
        public ActionResult Remove(string itemsId)
        {
            try
            {
                // For "3,abc,7" only 3 and 7 are deleted, since non-numeric entries are skipped. A
                // null itemsId makes Split throw, which the catch turns into a 500.
                var ids = itemsId.Split(',');
                foreach (var id in ids)
                {
                    if (Int32.TryParse(id, out int licenseId))
                    {
                        LicRight.Delete(licenseId);
                    }
                }
            }
            catch (Exception ex)
            {
                // A failing delete stops the loop, but rights already deleted stay deleted; the
                // exception message becomes the status description.
                return new HttpStatusCodeResult(HttpStatusCode.InternalServerError, ex.Message);
            }

            // An empty 200 response signals that every parsed id was processed.
            return new EmptyResult();
        }
    }
}
