using System.Web;
using System.Web.Mvc;

using Mimerex.API.Common;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Attributes;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Commands;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Settings;
using Mimerex.ServiceDesk.ServiceDeskWebApp.ViewModels.Admin.Settings;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Controllers.Admin
{
    /// <summary>
    /// The system settings (the administration's Settings menu, AdminSettingsSitesModel): each page
    /// is an action of this controller, its parts in SettingsController.*.cs.
    /// </summary>
    [AccessAuthorize(Roles = "Administrator,SettingsManager", RequiredModules = AccessAuthorizeAttribute.ModulesCombination.SDorAM)]
    public partial class SettingsController : Infrastructure.Controller
    {
        public SettingsController() : base(SiteIds.Settings, AppIds.Admin)
        {
        }

        public ActionResult Index()
        {
            ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/administration/settings");

            return View(new AdminSettingsSitesModel());
        }

        /// <summary>A settings page's form with its Save command and its help page.</summary>
        private ActionResult Form(string helpPage, object model)
        {
            ViewBag.Navigation = CommandsWrapper.SetCommands(CommandsForPage.OnlySubmitSave);
            ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/administration/settings/" + helpPage);
            return View(model);
        }

        #region Sending messages

        [OverrideAuthorization]
        [AccessAuthorize(Roles = "Administrator", RequiredModules = AccessAuthorizeAttribute.ModulesCombination.SDorAM)]
        public ActionResult SendingMessages()
        {
            return Form("sending-messages", SettingsSendingMessagesModel.Get());
        }

        [HttpPost]
        [OverrideAuthorization]
        [AccessAuthorize(Roles = "Administrator", RequiredModules = AccessAuthorizeAttribute.ModulesCombination.SDorAM)]
        public ActionResult SendingMessages(SettingsSendingMessagesModel model)
        {
            if (ModelState.IsValid)
            {
                SettingsSendingMessagesModel.Save(model);
                return RedirectToAction("Index");
            }

            return Form("sending-messages", model);
        }
        #endregion

        #region Web app

        public ActionResult WebApp()
        {
            return Form("web-app", SettingsWebAppModel.Get());
        }

        /// <summary>
        /// The logo and the home page's background come as the form's files file_logo and
        /// file_background; the web app's address is saved only for administrators (the model's
        /// Save).
        /// </summary>
        [HttpPost]
        public ActionResult WebApp(SettingsWebAppModel model, HttpPostedFileBase file_logo, HttpPostedFileBase file_background)
        {
            if (ModelState.IsValid)
            {
                SettingsWebAppModel.Save(model, file_logo, file_background);
                return RedirectToAction("Index");
            }

            return Form("web-app", model);
        }
        #endregion

        #region Web services

        [OverrideAuthorization]
        [AccessAuthorize(Roles = "Administrator", RequiredModules = AccessAuthorizeAttribute.ModulesCombination.SDorAM)]
        public ActionResult WebServices()
        {
            return Form("web-services", new SettingsWebServicesModel());
        }

        [HttpPost]
        [OverrideAuthorization]
        [AccessAuthorize(Roles = "Administrator", RequiredModules = AccessAuthorizeAttribute.ModulesCombination.SDorAM)]
        public ActionResult WebServices(SettingsWebServicesModel model)
        {
            if (ModelState.IsValid)
            {
                model.Save();
                return RedirectToAction("Index");
            }

            return Form("web-services", model);
        }
        #endregion

        #region Webhooks

        /// <summary>
        /// The list of webhooks (each opens as Webhook/Index/id); the commands for the chosen rows
        /// are those of WebhookController's page.
        /// </summary>
        [OverrideAuthorization]
        [AccessAuthorize(Roles = "Administrator,SettingsManager", RequiredModules = AccessAuthorizeAttribute.ModulesCombination.SDandEnterpriseApi)]
        public ActionResult Webhooks()
        {
            ViewBag.Navigation = CommandsWrapper.SetCommands(CommandsForPage.WebhooksIndex, new WebhooksHelper());
            ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/administration/settings/webhooks");
            return View(new WebhooksViewModel());
        }
        #endregion

        #region Active Directory

        [OverrideAuthorization]
        [AccessAuthorize(Roles = "Administrator", RequiredModules = AccessAuthorizeAttribute.ModulesCombination.SDorAM)]
        public ActionResult ActiveDirectory()
        {
            return Form("active-directory", SettingsActiveDirectoryModel.Get());
        }

        [HttpPost]
        [OverrideAuthorization]
        [AccessAuthorize(Roles = "Administrator", RequiredModules = AccessAuthorizeAttribute.ModulesCombination.SDorAM)]
        public ActionResult ActiveDirectory(SettingsActiveDirectoryModel model)
        {
            if (ModelState.IsValid)
            {
                SettingsActiveDirectoryModel.Save(model);
                return RedirectToAction("Index");
            }

            return Form("active-directory", model);
        }
        #endregion

        #region Password policy

        [OverrideAuthorization]
        [AccessAuthorize(Roles = "Administrator", RequiredModules = AccessAuthorizeAttribute.ModulesCombination.SDorAM, HideInSaaS = true)]
        public ActionResult PasswordPolicy()
        {
            return Form("password-policy", SettingsPasswordPolicyModel.Get());
        }

        [HttpPost]
        [OverrideAuthorization]
        [AccessAuthorize(Roles = "Administrator", RequiredModules = AccessAuthorizeAttribute.ModulesCombination.SDorAM, HideInSaaS = true)]
        public ActionResult PasswordPolicy(SettingsPasswordPolicyModel model)
        {
            if (ModelState.IsValid)
            {
                SettingsPasswordPolicyModel.Save(model);
                return RedirectToAction("Index");
            }

            return Form("password-policy", model);
        }
        #endregion

        #region Data analysis

        [OverrideAuthorization]
        [AccessAuthorize(Roles = "Administrator", RequiredModules = AccessAuthorizeAttribute.ModulesCombination.SDorAM, HideInSaaS = true)]
        public ActionResult DataAnalysis()
        {
            return Form("data-analysis", SettingsDataAnalysisModel.Get());
        }

        [HttpPost]
        [OverrideAuthorization]
        [AccessAuthorize(Roles = "Administrator", RequiredModules = AccessAuthorizeAttribute.ModulesCombination.SDorAM, HideInSaaS = true)]
        public ActionResult DataAnalysis(SettingsDataAnalysisModel model)
        {
            if (ModelState.IsValid)
            {
                SettingsDataAnalysisModel.Save(model);
                return RedirectToAction("Index");
            }

            return Form("data-analysis", model);
        }
        #endregion

        #region Insider preview

        [OverrideAuthorization]
        [AccessAuthorize(Roles = "Administrator", RequiredModules = AccessAuthorizeAttribute.ModulesCombination.SDorAM)]
        public ActionResult InsiderPreview()
        {
            return Form("insider-preview", InsiderPreviewModel.Get());
        }

        /// <summary>
        /// The model only reads the switch, so it is turned on or off here.
        /// </summary>
        [HttpPost]
        [OverrideAuthorization]
        [AccessAuthorize(Roles = "Administrator", RequiredModules = AccessAuthorizeAttribute.ModulesCombination.SDorAM)]
        public ActionResult InsiderPreview(InsiderPreviewModel model)
        {
            DbProperty.InsiderPreview = model.Enabled;
            return RedirectToAction("Index");
        }
        #endregion

        #region Check settings

        /// <summary>
        /// The settings check's page, whose result CheckSettings/RunCheck loads.
        /// </summary>
        public ActionResult CheckSettings()
        {
            ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/administration/settings/check-settings");
            return View("~/Views/CheckSettings/Index.cshtml", new Models.CheckSettings.CheckSettings());
        }
        #endregion
    }
}
