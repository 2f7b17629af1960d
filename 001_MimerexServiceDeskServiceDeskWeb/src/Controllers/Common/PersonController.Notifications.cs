/*
 * Serves a person's notification settings pages in ASP.NET MVC. The GET form shows only a
 * submit-save command and a help link. Its POST runs the bound model's Execute and then redirects.
 * The advanced page pairs a single-section editor: GET returns a partial view for one section, and
 * POST saves it. Both editor actions turn any exception into HTTP 500 with the exception's
 * message.
 */
using System;
using System.Web;
using System.Web.Mvc;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Commands;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Controllers.Common
{
    public partial class PersonController : Infrastructure.Controller
    {
        public ActionResult Notifications()
        {
            PersonNotificationsModel model = new PersonNotificationsModel();
            ViewBag.Navigation = CommandsWrapper.SetCommands(CommandsForPage.OnlySubmitSave, null, null);
            ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/settings/custom-notification-settings");
            return View(model);
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public ActionResult Notifications(PersonNotificationsModel model)
        {
            model.Execute();
            // Redirects to Person/Settings with no route values rather than showing the form
            // again.
            return RedirectToAction("Settings", "Person", new { });
        }

        public ActionResult NotificationsSettings()
        {
            PersonNotificationsSettingsModel model = new PersonNotificationsSettingsModel();
            ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/settings/custom-notification-settings/advanced-settings");
            return View(model);
        }

        public ActionResult EditNotification(int sectionId)
        {
            try
            {
                // Non-positive ids reach GetNotification as null, so 0 becomes null and 5 stays 5.
                var model = tHdSectionPerson.GetNotification(sectionId > 0 ? (int?)sectionId : null);
                ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/settings/custom-notification-settings/advanced-settings");
                return PartialView("Notification", model);
            }
            catch (Exception ex)
            {
                throw new HttpException(500, ex.Message);
            }
        }


        [HttpPost]
        [ValidateAntiForgeryToken]
        public ActionResult EditNotification(tHdSectionPerson model)
        {
            try
            {
                tHdSectionPerson.Update(model);
                // The body is empty, so the caller can tell success only from the status code.
                return new EmptyResult();
            }
            catch (Exception ex)
            {
                throw new HttpException(500, ex.Message);
            }
        }
    }
}
