/*
 * Handles the admin pages for periodic alerts: a full detail page and a partial detail view, a
 * create/edit form, and bulk delete and enable/disable actions. Only the Administrator role with
 * the SDorAM module combination can reach it. The bulk actions take one comma-separated id string,
 * skip entries that do not parse as integers, and turn any exception into a 500 response carrying
 * the exception message. The edit POST validates the form, saves it through CreateOrUpdate, and
 * then redirects to the popup page or the alert's Index page.
 */
using Mimerex.API.Common;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Attributes;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Commands;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;
using System;
using System.Net;
using System.Web.Mvc;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Controllers.Admin
{
    [AccessAuthorize(Roles = "Administrator", RequiredModules = AccessAuthorizeAttribute.ModulesCombination.SDorAM)]
    public class PeriodicAlertController : Infrastructure.Controller
    {
        public PeriodicAlertController() : base(Models.SiteIds.PeriodicAlerts, Models.AppIds.Admin) { }

        // GET: PeriodicAlert/{id}
        public ActionResult Index(int id)
        {
            // Ids of zero or below return an empty response, so the provider-only check below runs
            // only for positive ids.
            if (id > 0)
            {
                if (DbProperty.WA_PeriodicAlerts_ManagedOnlyByProvider)
                {
                    throw new CustomHttpException(HttpStatusCode.Forbidden, Localization.AccessIsDenied);
                }

                ViewBag.Navigation = CommandsWrapper.SetCommands(CommandsForPage.PeriodicAlertsIndex, id, true);
                ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/administration/periodic-alerts/detail");
                return View(PeriodicAlert.GetById(id));
            }
            else
            {
                return new EmptyResult();
            }
        }

        // GET: PeriodicAlert/Detail/{id}
        public ActionResult Detail(int id)
        {
            if (id > 0)
            {
                return PartialView("~/Views/PeriodicAlert/_Detail.cshtml", PeriodicAlert.GetById(id));
            }
            else
            {
                return new EmptyResult();
            }
        }

        // POST: PeriodicAlert/Delete/{id}
        [HttpPost]
        [ValidateAntiForgeryToken]
        public ActionResult Delete(string itemsId)
        {
            try
            {
                // A null itemsId throws inside the try and ends as a 500. For "3,x,,7", ids 3 and
                // 7 are deleted and the other entries are skipped. Int32.TryParse accepts
                // surrounding spaces, so "3, 7" also works.
                foreach (string alertId in itemsId.Split(','))
                {
                    int id;
                    if (Int32.TryParse(alertId, out id))
                    {
                        PeriodicAlert.Delete(id);
                    }
                }
            }
            catch (Exception ex)
            {
                // Ids earlier in the list have already been passed to Delete when a later one
                // throws. Only the error message is returned.
                return new HttpStatusCodeResult(HttpStatusCode.InternalServerError, ex.Message);
            }
            return new EmptyResult();
        }

        // GET: PeriodicAlert/Create/{example}
        public ActionResult Create(string example = null)
        {
            ViewBag.Navigation = CommandsWrapper.SetCommands(CommandsForPage.OnlySubmitOk, null);
            ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/administration/periodic-alerts/create-periodic-alert");
            PeriodicAlertEditModel model = new PeriodicAlertEditModel();
            // The optional example value goes straight to LoadDefaults, and the form is shown with
            // the shared Edit view.
            model.LoadDefaults(example);
            return View("Edit", model);
        }

        // GET: PeriodicAlert/Edit/{id}
        public ActionResult Edit(int id)
        {
            ViewBag.Navigation = CommandsWrapper.SetCommands(CommandsForPage.OnlySubmitOk, null);
            ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/administration/periodic-alerts/detail/edit");
            PeriodicAlertEditModel model = PeriodicAlertEditModel.GetById(id);
            return View(model);
        }

        // POST: PeriodicAlert/Edit/{id}
        [HttpPost]
        [ValidateAntiForgeryToken]
        public ActionResult Edit(PeriodicAlertEditModel model, bool isPopup)
        {
            ViewBag.Navigation = CommandsWrapper.SetCommands(CommandsForPage.OnlySubmitOk, null);
            ViewBag.isPopup = isPopup;
            // An id of 0 marks a new alert, so the help link points to the create page instead of
            // the edit page.
            if (model.id == 0)
            {
                ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/administration/periodic-alerts/create-periodic-alert");
            }
            else
            {
                ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/administration/periodic-alerts/detail/edit");
            }

            // A missing start date sends the form back even when the other fields pass validation.
            // The date error is added only in that case, so other errors come from model binding.
            if (!ModelState.IsValid || (model.CustomStartDate.Value == null))
            {
                if (model.CustomStartDate.Value == null)
                {
                    ModelState.AddModelError("CustomStartDate", Localization.EnterDateInRightFormat);
                }
                // The view path is given in full, so the Create and Edit flows both render the
                // same form with the posted values.
                return View("~/Views/PeriodicAlert/Edit.cshtml", model);
            }

            try
            {
                model.CreateOrUpdate();
            }
            catch (Exception ex)
            {
                // The empty key makes this a form-level error rather than one tied to a field.
                ModelState.AddModelError("", ex.Message);
                return View("~/Views/PeriodicAlert/Edit.cshtml", model);
            }

            if (isPopup)
            {
                // The redirect uses model.id as it stands after CreateOrUpdate.
                return RedirectToAction("Index", "PopupEmpty", new { itemId = model.id, itemType = "periodicAlerts" });
            }
            else
            {
                return RedirectToAction("Index", "PeriodicAlert", new { id = model.id });
            }
        }

        // POST: PeriodicAlert/SetEnabled/{id}
        [HttpPost]
        [ValidateAntiForgeryToken]
        public ActionResult SetEnabled(string itemsId, bool allow)
        {
            try
            {
                // Parses the list the same way as Delete and applies the same allow flag to each
                // valid id.
                foreach (string alertId in itemsId.Split(','))
                {
                    int id;
                    if (Int32.TryParse(alertId, out id))
                    {
                        PeriodicAlert.SetEnabled(id, allow);
                    }
                }
            }
            catch (Exception ex)
            {
                return new HttpStatusCodeResult(HttpStatusCode.InternalServerError, ex.Message);
            }
            return new EmptyResult();
        }
    }
}
