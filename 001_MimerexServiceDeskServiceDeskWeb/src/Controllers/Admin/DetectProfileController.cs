/*
 * Handles administrator screens for detect profiles: showing a profile and its detail partial,
 * creating and editing through one shared Edit view, deleting, and checking whether a profile is
 * used. Create and the GET Edit fill that view from DetectProfileEditModel. The POST Edit
 * validates and saves the posted model, then redirects either to the popup page or to the
 * profile's Index. Access needs the AM module combination rather than SDorAM.
 */
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Attributes;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Commands;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.DetectProfiles;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Exceptions;
using System.Web.Mvc;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Controllers.Admin
{
    [AccessAuthorize(Roles = "Administrator,SettingsManager", RequiredModules = AccessAuthorizeAttribute.ModulesCombination.AM)]
    public class DetectProfileController : Infrastructure.Controller
    {
        public DetectProfileController()
            : base(SiteIds.DetectProfiles, AppIds.Admin)
        {
        }

        public ActionResult Index(int id)
        {
            var model = DetectProfileDetailModel.Get(id);

            // Navigation commands are set only when the loaded model has a positive id.
            if (model.id > 0)
            {
                ViewBag.Navigation = CommandsWrapper.SetCommands(CommandsForPage.DetectProfileIndex, id);
            }

            ViewBag.HelpUrl = Infrastructure.Help.GetUrl("list-of-windows/mimerex-webapp/administration/asset-management/detect-profiles/detail");

            return View(model);
        }

        public ActionResult Detail(int id)
        {
            // An id of zero or less returns an empty response instead of rendering the partial.
            if (id > 0)
            {
                return PartialView("~/Views/DetectProfile/_Detail.cshtml", DetectProfileDetailModel.Get(id));
            }
            return new EmptyResult();
        }

        public ActionResult Edit(int id)
        {
            ViewBag.Navigation = CommandsWrapper.SetCommands(CommandsForPage.OnlySubmitOk);
            ViewBag.HelpUrl = Infrastructure.Help.GetUrl("list-of-windows/mimerex-webapp/administration/asset-management/detect-profiles/detail/edit");

            // A null result from Get is turned into an EntityNotFoundException that carries the
            // requested id.
            return View(DetectProfileEditModel.Get(id) ?? throw new EntityNotFoundException(id));
        }

        [HttpPost, ValidateAntiForgeryToken]
        public ActionResult Edit(DetectProfileEditModel model, bool isPopup)
        {
            // An invalid model skips saving and re-renders the Edit view with its errors, keeping
            // the popup flag and hiding navigation.
            if (ModelState.IsValid)
            {
                model.Save();

                if (isPopup)
                {
                    // In popup mode, the saved id is passed to PopupEmpty together with the
                    // detectProfile mode.
                    return RedirectToAction("Index", "PopupEmpty", new { id = model.id, mode = "detectProfile"});
                }

                return RedirectToAction("Index", "DetectProfile", new { id = model.id });
            }

            ViewBag.isPopup = isPopup;
            ViewBag.NoNav = true;
            ViewBag.Navigation = CommandsWrapper.SetCommands(CommandsForPage.OnlySubmitOk);
            // An id of 0 marks a profile that has not been saved yet, so the create help page is
            // linked; otherwise the edit help page is linked.
            ViewBag.HelpUrl = model.id==0 ? Infrastructure.Help.GetUrl("list-of-windows/mimerex-webapp/administration/asset-management/detect-profiles/create-profile") : Infrastructure.Help.GetUrl("list-of-windows/mimerex-webapp/administration/asset-management/detect-profiles/detail/edit");
            
            return View("~/Views/DetectProfile/Edit.cshtml", model);
        }

        public ActionResult Create()
        {
            ViewBag.Navigation = CommandsWrapper.SetCommands(CommandsForPage.OnlySubmitOk);
            ViewBag.HelpUrl = Infrastructure.Help.GetUrl("list-of-windows/mimerex-webapp/administration/asset-management/detect-profiles/create-profile");

            // New profiles reuse the Edit view, filled with the default profile settings.
            return View("Edit", DetectProfileEditModel.GetDefaultProfileSettings());
        }

        [HttpPost, ValidateAntiForgeryToken]
        public ActionResult Delete(int id)
        {
            DetectProfile.Delete(id);

            return RedirectToAction("Index", "DetectProfiles");
        }

        /// <summary>
        /// The action returns a plain bool, which MVC writes to the response as text.
        /// </summary>
        public bool IsProfileUsed(int id)
        {
            return DetectProfile.IsProfileUsed(id);
        }
    }
}
