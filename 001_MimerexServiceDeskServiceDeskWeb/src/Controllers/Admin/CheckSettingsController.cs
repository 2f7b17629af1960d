/*
 * Serves the settings-check page and its check results. Index renders a new CheckSettings model
 * without running anything. RunCheck calls TestAll on a fresh model, stores in a database property
 * whether any check came back invalid, and returns the result partial.
 */
using System;
using System.Linq;
using System.Web;
using System.Web.Mvc;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Attributes;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.CheckSettings;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Controllers.Admin
{
    [AccessAuthorize(Roles = "Administrator,SettingsManager",
    RequiredModules = AccessAuthorizeAttribute.ModulesCombination.SDorAM)]
    public class CheckSettingsController : Infrastructure.Controller
    {
        public CheckSettingsController() : base(string.Empty, AppIds.Admin)
        { }

        public ActionResult Index()
        {
            CheckSettings model = new CheckSettings();
            return View(model);
        }

        public ActionResult RunCheck()
        {
            CheckSettings model = new CheckSettings();
            model.TestAll();
            // The flag is overwritten on every run: it becomes true when ReturnInvalidChecks
            // yields any item and false otherwise, so a run with no invalid checks clears an
            // earlier warning.
            API.Common.DbProperty.WebApp_ShowWarningForAdmins = model.ReturnInvalidChecks().Any();
            return PartialView("_CheckSettingsResult", model);
        }
    }
}
