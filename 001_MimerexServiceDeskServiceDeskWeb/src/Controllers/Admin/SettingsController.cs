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

        #region Sending messages

        [OverrideAuthorization]
        [AccessAuthorize(Roles = "Administrator", RequiredModules = AccessAuthorizeAttribute.ModulesCombination.SDorAM)]
        public ActionResult SendingMessages()
        {
            ViewBag.Navigation = CommandsWrapper.SetCommands(CommandsForPage.OnlySubmitSave);
            ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/administration/settings/sending-messages");
            return View(SettingsSendingMessagesModel.Get());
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

            ViewBag.Navigation = CommandsWrapper.SetCommands(CommandsForPage.OnlySubmitSave);
            ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/administration/settings/sending-messages");
            return View(model);
        }
        #endregion

        #region Web app

        public ActionResult WebApp()
        {
            ViewBag.Navigation = CommandsWrapper.SetCommands(CommandsForPage.OnlySubmitSave);
            ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/administration/settings/web-app");
            return View(SettingsWebAppModel.Get());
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

            ViewBag.Navigation = CommandsWrapper.SetCommands(CommandsForPage.OnlySubmitSave);
            ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/administration/settings/web-app");
            return View(model);
        }
        #endregion

        #region Web services

        [OverrideAuthorization]
        [AccessAuthorize(Roles = "Administrator", RequiredModules = AccessAuthorizeAttribute.ModulesCombination.SDorAM)]
        public ActionResult WebServices()
        {
            ViewBag.Navigation = CommandsWrapper.SetCommands(CommandsForPage.OnlySubmitSave);
            ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/administration/settings/web-services");
            return View(new SettingsWebServicesModel());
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

            ViewBag.Navigation = CommandsWrapper.SetCommands(CommandsForPage.OnlySubmitSave);
            ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/administration/settings/web-services");
            return View(model);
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
            ViewBag.Navigation = CommandsWrapper.SetCommands(CommandsForPage.OnlySubmitSave);
            ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/administration/settings/active-directory");
            return View(SettingsActiveDirectoryModel.Get());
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

            ViewBag.Navigation = CommandsWrapper.SetCommands(CommandsForPage.OnlySubmitSave);
            ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/administration/settings/active-directory");
            return View(model);
        }
        #endregion

        #region Password policy

        [OverrideAuthorization]
        [AccessAuthorize(Roles = "Administrator", RequiredModules = AccessAuthorizeAttribute.ModulesCombination.SDorAM, HideInSaaS = true)]
        public ActionResult PasswordPolicy()
        {
            ViewBag.Navigation = CommandsWrapper.SetCommands(CommandsForPage.OnlySubmitSave);
            ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/administration/settings/password-policy");
            return View(SettingsPasswordPolicyModel.Get());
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

            ViewBag.Navigation = CommandsWrapper.SetCommands(CommandsForPage.OnlySubmitSave);
            ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/administration/settings/password-policy");
            return View(model);
        }
        #endregion

        #region Data analysis

        [OverrideAuthorization]
        [AccessAuthorize(Roles = "Administrator", RequiredModules = AccessAuthorizeAttribute.ModulesCombination.SDorAM, HideInSaaS = true)]
        public ActionResult DataAnalysis()
        {
            ViewBag.Navigation = CommandsWrapper.SetCommands(CommandsForPage.OnlySubmitSave);
            ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/administration/settings/data-analysis");
            return View(SettingsDataAnalysisModel.Get());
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

            ViewBag.Navigation = CommandsWrapper.SetCommands(CommandsForPage.OnlySubmitSave);
            ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/administration/settings/data-analysis");
            return View(model);
        }
        #endregion

        #region Insider preview

        [OverrideAuthorization]
        [AccessAuthorize(Roles = "Administrator", RequiredModules = AccessAuthorizeAttribute.ModulesCombination.SDorAM)]
        public ActionResult InsiderPreview()
        {
            ViewBag.Navigation = CommandsWrapper.SetCommands(CommandsForPage.OnlySubmitSave);
            ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/administration/settings/insider-preview");
            return View(InsiderPreviewModel.Get());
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
