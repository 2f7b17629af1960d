/*
 * Serves the admin pages for a single custom application, all backed by one AppModel instance
 * created in the constructor. A GET of Edit shows a blank or loaded form, and the POST validates
 * the name, saves through CreateOrUpdate and then redirects. AllowOrBlock and Delete are AJAX
 * endpoints that answer with JSON, while Detail and Index render partial views from the same
 * mapped view model.
 */
using System;
using System.Web.Mvc;

using AppModel = Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Admin.Applications.AppModel;
using EditAppViewModel = Mimerex.ServiceDesk.ServiceDeskWebApp.ViewModels.Admin.EditAppViewModel;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Commands;
using System.ServiceModel;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Controllers
{
    [AccessAuthorize(Roles = "CustomApplicationsManager, Administrator", RequiredModules = AccessAuthorizeAttribute.ModulesCombination.SDorAMCustomApps)]
    public class ApplicationController : Infrastructure.Controller
    {
        /// <summary>
        /// Created once per controller instance and shared by every action, so each request works
        /// through the same AppModel object.
        /// </summary>
        AppModel appModel;
        public ApplicationController() : base(SiteIds.Application, AppIds.Admin)
        {
            appModel = new AppModel();
        }

        public ActionResult Edit(int? id)
        {
            EditAppViewModel model = new EditAppViewModel();
            // A null id means a new application: the form stays blank and the "new" help page is
            // linked, otherwise the stored application is loaded.
            if (id != null)
            {
                model = appModel.ToEditAppViewModel(id.Value);

                ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/administration/applications/app/edit");
            }
            else
            {
                ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/administration/applications/app/new");
            }

            ViewBag.Navigation = CommandsWrapper.SetCommands(CommandsForPage.OnlySubmitOk);

            return View("~/Views/Admin/Application/Edit.cshtml", model);
        }

        [HttpPost, ValidateAntiForgeryToken]
        public ActionResult Edit(EditAppViewModel model, bool isPopup)
        {
            // The uniqueness check runs only when a name is present, so an empty name produces
            // just the single "fill in" error.
            if (string.IsNullOrEmpty(model.Name))
                ModelState.AddModelError("Name", Localization.FillInThisField);
            else if (appModel.IsNameAlreadyUsed(model.Id, model.Name))
                ModelState.AddModelError("Name", Localization.ApplicationNameAlreadyUsed);

            if (!ModelState.IsValid)
            {
                // On failure the same view is re-rendered with the popup flag and NoNav set, so
                // the form comes back in the context it was posted from.
                ViewBag.isPopup = isPopup;
                ViewBag.NoNav = true;
                ViewBag.Navigation = CommandsWrapper.SetCommands(CommandsForPage.OnlySubmitOk);
                return View("~/Views/Admin/Application/Edit.cshtml", model);
            }

            appModel.CreateOrUpdate(model);

            // Popup callers land on an empty popup page; everyone else is sent to the Index page
            // using model.Id as it stands after CreateOrUpdate.
            if (isPopup == true)
            {
                return RedirectToAction("Index", "PopupEmpty");
            }
            return RedirectToAction("Index", "Application", new { id = model.Id });
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public ActionResult AllowOrBlock(int id, bool allow)
        {
            appModel.AllowOrBlock(id, allow);
            // The constant 1 is returned whatever AllowOrBlock did, so the client learns only that
            // the request completed.
            return Json(1);
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public ActionResult Delete(int id)
        {
            appModel.Delete(id);
            return Json(1);
        }

        public ActionResult Detail(int id)
        {
            var vm = appModel.MapToViewModel(id);
            return PartialView("~/Views/Admin/Application/_Detail.cshtml", vm);
        }

        public ActionResult Index(int id)
        { 
            var vm = appModel.MapToViewModel(id);
            // The toolbar commands get the id and the current enabled state, letting the
            // navigation reflect whether the app is allowed or blocked.
            ViewBag.Navigation = CommandsWrapper.SetCommands(CommandsForPage.ApplicationIndex, vm.Id, vm.IsEnabled);
            ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/administration/applications/app");
            return PartialView("~/Views/Admin/Application/Index.cshtml", vm);
        }
    }
}
