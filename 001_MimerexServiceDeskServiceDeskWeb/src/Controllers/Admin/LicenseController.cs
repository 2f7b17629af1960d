using System.Web.Mvc;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Attributes;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Commands;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.License;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Controllers.Admin
{
    /// <summary>
    /// The licence: the loaded key's modules (the License site of SitesModel) and the activation key's entry, where
    /// AccessAuthorizeAttribute sends an administrator whose modules are not activated. It needs no module itself.
    /// </summary>
    [AccessAuthorize(Roles = "Administrator,SettingsManager")]
    public class LicenseController : Infrastructure.Controller
    {
        public LicenseController() : base(SiteIds.License, AppIds.Admin)
        {
        }

        public ActionResult Index()
        {
            ViewBag.Navigation = CommandsWrapper.SetCommands(CommandsForPage.LicenseIndex);
            return View(new LicenseDetailModel());
        }

        /// <summary>
        /// Only an administrator enters a key (CommandGroup.EnterActivationKeyGroup).
        /// </summary>
        [AccessAuthorize(Roles = "Administrator")]
        public ActionResult EnterKey()
        {
            return View(new LicenseEnterKeyModel());
        }

        /// <summary>
        /// The key is read; a key that is not loaded is refused. A loaded key is saved when it is newer than the
        /// stored one or its overwrite is confirmed; otherwise the form shows what was found and asks.
        /// </summary>
        [HttpPost, ValidateAntiForgeryToken]
        [AccessAuthorize(Roles = "Administrator")]
        public ActionResult EnterKey(LicenseEnterKeyModel model)
        {
            if (!ModelState.IsValid)
                return View(model);

            model.ParseKey();
            if (!model.IsKeyValid)
            {
                ModelState.AddModelError(nameof(model.ActivationKey), Localization.InvalidValue);
                return View(model);
            }

            if (model.IsKeyNewerThanCurrent || model.OverwriteNewerKey == true)
            {
                model.SaveKey();
                ActivationHelper.RefreshCachedKey();
                return RedirectToAction("Index");
            }

            return View(model);
        }
    }
}
