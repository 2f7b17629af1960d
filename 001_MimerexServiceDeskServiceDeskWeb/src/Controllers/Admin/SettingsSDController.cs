/*
 * Handles the administration pages for service desk settings: an index page plus general,
 * notification and attendance forms. Each form follows one pattern. The GET action loads the
 * stored settings through the model's static Get, puts the command bar and help link in ViewBag,
 * and renders the view. The POST action validates the input, saves it through the model's static
 * Save and redirects to Index, or re-renders the form with its errors.
 */
using System;
using System.Web.Mvc;
using System.Web.Script.Serialization;

using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Attributes;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Commands;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.SettingsSD;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Service.SD.Implementation;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Controllers.Admin
{
    /// <summary>
    /// This class-level check applies to every action. Attendance adds its own attribute that
    /// requires the service desk and attendance module combination.
    /// </summary>
    [AccessAuthorize(Roles = "Administrator,SettingsManager", RequiredModules = AccessAuthorizeAttribute.ModulesCombination.SD)]
    public class SettingsSDController : Infrastructure.Controller
    {
        public SettingsSDController() : base(SiteIds.SettingsSD, AppIds.Admin)
        {
        }

        public ActionResult Index()
        {
            ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/administration/service-desk/settings");

            var model = new AdminSdSettingsSitesModel
            {
            };

            return View(model);
        }

        #region General

        public ActionResult General()
        {
            var model = SettingsSDGeneralModel.Get();

            ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/administration/service-desk/settings/general");

            // The command set depends on the stored font style. When it equals the localized
            // default font, only submit/save is offered. Otherwise the general settings command
            // set is used.
            if (model.DefaultHtmlFontStyle == Resources.Localization.DefaultHtmlTextFont)
            {
                ViewBag.Navigation = CommandsWrapper.SetCommands(CommandsForPage.OnlySubmitSave);
            }
            else
            {
                ViewBag.Navigation = CommandsWrapper.SetCommands(CommandsForPage.SettingsSDGeneral);
            }

            return View(model);
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public ActionResult General(SettingsSDGeneralModel model)
        {
            // The POST sets only submit/save, whatever the font style, so a form re-rendered after
            // an error shows this set.
            ViewBag.Navigation = CommandsWrapper.SetCommands(CommandsForPage.OnlySubmitSave);
            var userPresenceService = new UserPresenceService();
            
            // Presence availability is checked only when the setting is being turned on. The error
            // is added before ModelState.IsValid is read, so it blocks the save.
            if (model.ShowUsersPresence && !userPresenceService.IsUserPresenceAvailable())
            {
                ModelState.AddModelError(nameof(model.ShowUsersPresence), Resources.Localization.PresenceCantBeAccessed);
            }

            if (ModelState.IsValid)
            {
                SettingsSDGeneralModel.Save(model);
                return RedirectToAction("Index", "SettingsSD");
            }

            return View(model);
        }
        #endregion

        #region Notifikace

        public ActionResult Notifications()
        {
            ViewBag.Navigation = CommandsWrapper.SetCommands(CommandsForPage.OnlySubmitSave);
            ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/administration/service-desk/settings/notification");
            var model = SettingsSDNotificationsModel.Get();
            return View(model);
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public ActionResult Notifications(SettingsSDNotificationsModel model)
        {
            ViewBag.Navigation = CommandsWrapper.SetCommands(CommandsForPage.OnlySubmitSave);

            if (ModelState.IsValid)
            {
                SettingsSDNotificationsModel.Save(model);
                return RedirectToAction("Index", "SettingsSD");
            }
            else
            {
                // The help link is needed only on this path, because the success path redirects.
                ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/administration/service-desk/settings/notification");
                return View(model);
            }
        }

        /// <summary>
        /// The notification style arrives as a JSON string and is deserialized straight into
        /// NotificationStyle. It is then rendered as a partial edit view. Malformed JSON makes
        /// JavaScriptSerializer throw rather than add a model error.
        /// </summary>
        public ActionResult EditNotification(string notification)
        {
            var serializer = new JavaScriptSerializer();
            var model = serializer.Deserialize<SettingsSDNotificationsModel.NotificationStyle>(notification);
            ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/administration/service-desk/settings/notification-style");
            return PartialView("~/Views/SettingsSD/_EditNotification.cshtml", model);
        }
        #endregion

        #region Attendance

        [AccessAuthorize(RequiredModules = AccessAuthorizeAttribute.ModulesCombination.SDandAttendance)]
        public ActionResult Attendance()
        {
            ViewBag.Navigation = CommandsWrapper.SetCommands(CommandsForPage.OnlySubmitSave);
            ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/administration/service-desk/settings/attendance");
            var model = SettingsSDAttendanceModel.Get();
            return View(model);
        }

        [HttpPost]        
        [ValidateAntiForgeryToken]
        public ActionResult Attendance(SettingsSDAttendanceModel model)
        {        
            // The minutes value is posted as a string and checked by hand. For example, "15" is
            // saved and "0" is accepted. "-5" parses but gives EnterPositiveNumber. "abc", an
            // empty value or null fails TryParse and gives EnterNumber.
            bool success = int.TryParse(model.minutes, out int number);
            if(!success || number < 0)
            {
                if (!success)
                {
                    ModelState.AddModelError(nameof(model.minutes), Mimerex.ServiceDesk.ServiceDeskWebApp.Resources.Localization.EnterNumber);
                }
                else
                {
                    ModelState.AddModelError(nameof(model.minutes), Mimerex.ServiceDesk.ServiceDeskWebApp.Resources.Localization.EnterPositiveNumber);
                }                
                ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/administration/service-desk/settings/attendance");
                return View("Attendance", model);
            }
            else
            {
                // The posted model is saved as it came in. The parsed number is used only for the
                // check above.
                SettingsSDAttendanceModel.Save(model);

                return RedirectToAction("Index", "SettingsSD");
            }
        }
        #endregion
    }
}
