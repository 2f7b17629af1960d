/*
 * Serves the asset-management administration settings pages: a hub Index page plus GET/POST pairs
 * for general, detection, software product library, computer identification, SAM alert rules,
 * electronic handover forms and web-based asset check settings, and a GET-only SCCM connections
 * page. Each GET loads the stored settings into a model and renders it. Each POST validates,
 * normalizes and persists the settings, then redirects to Index. Detection and library settings go
 * through the injected services with AutoMapper converting between view models and service models;
 * the other sections call static Get or instance Save on their models. ViewBag values are not
 * carried across requests, so every failed POST sets them again before re-rendering its view.
 */
using Mimerex.API.Common;
using Mimerex.API.Common.Model.Database;
using Mimerex.API.Utils;
using Mimerex.Context;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Attributes;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Commands;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.SettingsAM;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Service.AM;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Service.AM.Implementation;
using Mimerex.ServiceDesk.ServiceDeskWebApp.ViewModels.Admin.SettingsAM;
using System;
using System.Net;
using System.Web.Mvc;
using DetectionModel = Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Admin.SettingsAM.DetectionModel;
using SwLibModel = Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Admin.SettingsAM.SwLibModel;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Controllers.Admin
{
    /// <summary>
    /// Default rule for every action. Actions marked OverrideAuthorization drop this rule and apply
    /// only their own AccessAuthorize, which may allow other roles or need a different module
    /// combination.
    /// </summary>
    [AccessAuthorize(Roles = "Administrator,SettingsManager", RequiredModules = AccessAuthorizeAttribute.ModulesCombination.AM)]
    public class SettingsAMController : Infrastructure.Controller
    {
        readonly IServerService serverService;
        readonly IDetectionService detectionService;

        /// <summary>
        /// The two services are kept only for the Detection and Software Product Library sections;
        /// the other sections build or load their models without them.
        /// </summary>
        public SettingsAMController(IServerService serverService, IDetectionService detectionService)
            : base(SiteIds.SettingsAM, AppIds.Admin)
        {
            this.serverService = serverService;
            this.detectionService = detectionService;
        }

        /// <summary>
        /// Widens access for the hub page so asset roles can reach it. Actions without the override
        /// still need Administrator or SettingsManager.
        /// </summary>
        [OverrideAuthorization]
        [AccessAuthorize(Roles = "Administrator,AssetAdministrator,AssetManager,Accountant,SettingsManager", RequiredModules = AccessAuthorizeAttribute.ModulesCombination.AM)]
        public ActionResult Index()
        {
            ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/administration/asset-management/settings");
            return View(new AdminAmSettingsSitesModel());
        }

        #region General

        public ActionResult GeneralSettings()
        {
            ViewBag.Navigation = CommandsWrapper.SetCommands(CommandsForPage.OnlySubmitSave);
            ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/administration/asset-management/settings/general");

            GeneralSettingsModel model = GeneralSettingsModel.Get();

            return View(model);
        }

        [HttpPost]
        public ActionResult GeneralSettings(GeneralSettingsModel model)
        {
            // Navigation is set before validation because the re-rendered view needs it. HelpUrl
            // is set only on the failure branch because the redirect does not use it.
            ViewBag.Navigation = CommandsWrapper.SetCommands(CommandsForPage.OnlySubmitSave);

            model.Validate(ModelState);
            if (!ModelState.IsValid)
            {
                ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/administration/asset-management/settings/general");
                return View(model);
            }

            model.Save();

            return RedirectToAction("Index", "SettingsAM");
        }

        #endregion

        #region Detection

        public ActionResult DetectionSettings()
        {
            ViewBag.Navigation = CommandsWrapper.SetCommands(CommandsForPage.OnlySubmitSave);
            ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/administration/asset-management/settings/detection");

            // A mapper is created per request from the shared configuration to turn the stored
            // detection settings into the view model.
            var viewModel = AutoMapperConfig.Configuration.CreateMapper().Map<DetectionViewModel>(detectionService.GetDetectionSettings());
            // AutoLoadFolderActive is derived here, not loaded: a non-empty stored folder selects
            // the folder option, while a null or empty folder selects the connection-string
            // option.
            viewModel.AutoLoadFolderActive = !string.IsNullOrEmpty(viewModel.AutoLoadFolder);

            return View("~/Views/Admin/SettingsAM/Detection.cshtml", viewModel);
        }

        [HttpPost]
        public ActionResult DetectionSettings(DetectionViewModel viewModel)
        {
            // The time strings are always parsed with the current culture, but an error is
            // recorded only when scheduled evaluation is on. For example, "25:00" with
            // SchedEvalActive false passes, and with it true fails.
            if (!DateTime.TryParse(viewModel.SchedEvalTimeFromString, out DateTime _) && viewModel.SchedEvalActive)
                ModelState.AddModelError(nameof(viewModel.SchedEvalTimeFromString), String.Format(Resources.Localization.InvalidFormat));
            if (!DateTime.TryParse(viewModel.SchedEvalTimeToString, out DateTime _) && viewModel.SchedEvalActive)
                ModelState.AddModelError(nameof(viewModel.SchedEvalTimeToString), String.Format(Resources.Localization.InvalidFormat));
            // The folder option needs a folder name. An empty folder is rejected only when
            // auto-load is on and the folder option is chosen.
            if (viewModel.AutoLoadActive && viewModel.AutoLoadFolderActive && string.IsNullOrEmpty(viewModel.AutoLoadFolder))
                ModelState.AddModelError(nameof(viewModel.AutoLoadFolder), String.Format(Resources.Localization.FillInThisField));
            // For the connection-string option, either field being non-empty is enough. A
            // previously loaded AutoLoadStorageConString therefore satisfies the check even when
            // AutoLoadStorageConStringFake is left empty.
            if (viewModel.AutoLoadActive && !viewModel.AutoLoadFolderActive && string.IsNullOrEmpty(viewModel.AutoLoadStorageConStringFake) && string.IsNullOrEmpty(viewModel.AutoLoadStorageConString))
                ModelState.AddModelError(nameof(viewModel.AutoLoadStorageConStringFake), String.Format(Resources.Localization.FillInThisField));

            if (!ModelState.IsValid)
            {
                ViewBag.Navigation = CommandsWrapper.SetCommands(CommandsForPage.OnlySubmitSave);
                ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/administration/asset-management/settings/detection");
                return View("~/Views/Admin/SettingsAM/Detection.cshtml", viewModel);
            }

            // Values for disabled features are cleared before mapping, so stale schedule data is
            // stored as null rather than kept.
            if (!viewModel.SchedEvalActive)
            {
                viewModel.SchedEvalTimeFromString = null;
                viewModel.SchedEvalTimeToString = null;
                viewModel.ScheduleEvalDaysExc = null;
            }

            // After this block at most one of AutoLoadFolder and AutoLoadStorageConString stays
            // set, matching the chosen auto-load option; with auto-load off both become null.
            if (!viewModel.AutoLoadActive)
            {
                viewModel.AutoLoadStorageConString = null;
                viewModel.AutoLoadFolder = null;
            }
            else
            {
                if (viewModel.AutoLoadFolderActive)
                    viewModel.AutoLoadStorageConString = null;
                else
                {
                    // A non-empty AutoLoadStorageConStringFake wins. For example, Fake "" and
                    // ConString "abc" stores "abc", while Fake "xyz" stores "xyz".
                    viewModel.AutoLoadStorageConString = string.IsNullOrEmpty(viewModel.AutoLoadStorageConStringFake) ? viewModel.AutoLoadStorageConString : viewModel.AutoLoadStorageConStringFake;
                    viewModel.AutoLoadFolder = null;
                }
            }

            // Mapping happens after normalization so the nulls set above reach
            // UploadDetectionSettings.
            var model = AutoMapperConfig.Configuration.CreateMapper().Map<DetectionModel>(viewModel);
            detectionService.UploadDetectionSettings(model);

            return RedirectToAction("Index", "SettingsAM");
        }

        #endregion

        #region Software Product Library

        public ActionResult SwProductsLibrary()
        {
            ViewBag.Navigation = CommandsWrapper.SetCommands(CommandsForPage.OnlySubmitSave);
            ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/administration/asset-management/settings/sw-products-library");

            var viewModel = AutoMapperConfig.Configuration.CreateMapper().Map<SwLibViewModel>(serverService.GetSwLibSetting());
            return View("~/Views/Admin/SettingsAM/SwLib.cshtml", viewModel);
        }

        [HttpPost]
        public ActionResult SwProductsLibrary(SwLibViewModel viewModel)
        {
            // CheckNewLibDays is checked only for the Internet update kind. Because the test is <
            // 0, zero is accepted.
            if (viewModel.UpdateKindId == SwLibModel.UpdateKind.Internet && viewModel.CheckNewLibDays < 0)
                ModelState.AddModelError(nameof(viewModel.CheckNewLibDays), String.Format(Resources.Localization.EnterPositiveNumber));

            // A load path is mandatory only for the File update kind. Only emptiness is tested,
            // not whether the path exists.
            if (viewModel.UpdateKindId == SwLibModel.UpdateKind.File && string.IsNullOrEmpty(viewModel.LoadFromPath))
                ModelState.AddModelError(nameof(viewModel.LoadFromPath), Resources.Localization.FieldIsMandatory2);

            // A contact email is required unless sending anonymously. Only emptiness is checked
            // here, not the address format.
            if (!viewModel.SendAnonymously && string.IsNullOrEmpty(viewModel.SendContactEmail))
                ModelState.AddModelError(nameof(viewModel.SendContactEmail), Resources.Localization.FillInThisField);

            if (!ModelState.IsValid)
            {
                ViewBag.Navigation = CommandsWrapper.SetCommands(CommandsForPage.OnlySubmitSave);
                ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/administration/asset-management/settings/sw-products-library");
                return View("~/Views/Admin/SettingsAM/SwLib.cshtml", viewModel);
            }

            SwLibModel model = AutoMapperConfig.Configuration.CreateMapper().Map<SwLibModel>(viewModel);
            serverService.UploadSwLibSettings(model);

            return RedirectToAction("Index", "SettingsAM");
        }

        #endregion

        #region Computer Identification

        public ActionResult ComputerIdentification()
        {
            ViewBag.Navigation = CommandsWrapper.SetCommands(CommandsForPage.OnlySubmitSave);
            ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/administration/asset-management/settings/identification");

            // Built directly with new, so it is not replaceable through the constructor like the
            // other two services.
            IComputerIdentificationService serverSetting = new ComputerIdentificationService();
            return View(serverSetting.Get());
        }

        [HttpPost]
        public ActionResult ComputerIdentification(ComputerIdentificationModel model)
        {
            // This POST calls Save without checking ModelState, so whatever binds is persisted and
            // the action always redirects.
            ViewBag.Navigation = CommandsWrapper.SetCommands(CommandsForPage.OnlySubmitSave);

            model.Save();
            return RedirectToAction("Index", "SettingsAM");
        }

        #endregion

        #region SAM alert rules

        /// <summary>
        /// Needs the SAM module in addition to AM, so both the GET and the POST replace the class
        /// rule with the AMandSAM combination.
        /// </summary>
        [OverrideAuthorization]
        [AccessAuthorize(Roles = "Administrator,SettingsManager", RequiredModules = AccessAuthorizeAttribute.ModulesCombination.AMandSAM)]
        public ActionResult SamAlertRules()
        {
            ViewBag.Navigation = CommandsWrapper.SetCommands(CommandsForPage.OnlySubmitSave);
            ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/administration/asset-management/settings/sam-alerting");

            var model = SamAlertRulesModel.Get();

            return View(model);
        }

        [HttpPost]
        [OverrideAuthorization]
        [AccessAuthorize(Roles = "Administrator,SettingsManager", RequiredModules = AccessAuthorizeAttribute.ModulesCombination.AMandSAM)]
        public ActionResult SamAlertRules(SamAlertRulesModel model)
        {
            ViewBag.Navigation = CommandsWrapper.SetCommands(CommandsForPage.OnlySubmitSave);

            model.Validate(ModelState);
            if (!ModelState.IsValid)
            {
                ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/administration/asset-management/settings/sam-alerting");
                return View(model);
            }

            model.Save();
            // The warning flag is computed after Save and passed to Index as a query value named
            // showWarningForNoSenderOrSmtp.
            return RedirectToAction("Index", "SettingsAM", new { showWarningForNoSenderOrSmtp = model.ShowWarningForNoSenderOrSmtp() });
        }

        /// <summary>
        /// Builds a template model from request values and returns only a partial view. ruleId is a
        /// non-nullable int, so a request without it cannot bind this action.
        /// </summary>
        [OverrideAuthorization]
        [AccessAuthorize(Roles = "Administrator,SettingsManager", RequiredModules = AccessAuthorizeAttribute.ModulesCombination.AMandSAM)]
        public ActionResult EditSamAlertNotification(string subject, string text, int ruleId)
        {
            var model = new SamAlertNotificationModel { Subject = subject, TextBody = text, RuleId = ruleId };

            ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/administration/asset-management/settings/sam-alerting-message-template");

            return PartialView("~/Views/SettingsAM/_SamAlertNotification.cshtml", model);
        }

        #endregion

        #region E-Handover Forms

        public ActionResult ElectronicHandoverForms()
        {
            // When the feature is not activated, the GET responds Forbidden before any settings
            // are loaded.
            if (!ActivationHelper.IsElectronicHandoverFormsActivated)
                throw new CustomHttpException(HttpStatusCode.Forbidden);

            ViewBag.Navigation = CommandsWrapper.SetCommands(CommandsForPage.OnlySubmitSave);
            ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/administration/asset-management/settings/electronic-handover-forms");

            var model = ElectronicHandoverFormsModel.Get();

            return View(model);
        }

        [HttpPost]
        public ActionResult ElectronicHandoverForms(ElectronicHandoverFormsModel model)
        {
            ViewBag.Navigation = CommandsWrapper.SetCommands(CommandsForPage.OnlySubmitSave);

            // Each enabled alert needs a positive day count; null, 0 and negative values all add
            // an error. Disabled alerts are not checked.
            if (model.AlertRecipient && (model.AlertRecipientAfterDays == null || model.AlertRecipientAfterDays <= 0))
            {
                ModelState.AddModelError(nameof(model.AlertRecipientAfterDays), Resources.Localization.EnterPositiveNumericValue);
            }

            if (model.AlertTransferringPerson && (model.AlertTransferringPersonAfterDays == null || model.AlertTransferringPersonAfterDays <= 0))
            {
                ModelState.AddModelError(nameof(model.AlertTransferringPersonAfterDays), Resources.Localization.EnterPositiveNumericValue);
            }

            if (model.AlertTeam)
            {
                if (model.AlertTeamAfterDays == null || model.AlertTeamAfterDays <= 0)
                {
                    ModelState.AddModelError(nameof(model.AlertTeamAfterDays), Resources.Localization.EnterPositiveNumericValue);
                }
            }

            // The team alert also needs a role, checked separately so both the day-count and the
            // role errors can appear together.
            if (model.AlertTeam && model.AlertTeamRoleId == null)
            {
                ModelState.AddModelError(nameof(model.AlertTeamRoleId), Resources.Localization.ChooseRole);
            }

            // The repeat interval is checked only when both team alerting and automatic repeat are
            // on.
            if (model.AlertTeam && model.AlertTeamAutomaticallyRepeat && (model.AlertTeamAutomaticallyRepeatAfterDays == null || model.AlertTeamAutomaticallyRepeatAfterDays <= 0))
            {
                ModelState.AddModelError(nameof(model.AlertTeamAutomaticallyRepeatAfterDays), Resources.Localization.EnterPositiveNumericValue);
            }

            if (model.AlertManager && (model.AlertManagerAfterDays == null || model.AlertManagerAfterDays <= 0))
            {
                ModelState.AddModelError(nameof(model.AlertManagerAfterDays), Resources.Localization.EnterPositiveNumericValue);
            }

            // Selected hour value in integer
            if (int.TryParse(model.AlertSendingTime, out int selectedHour) && selectedHour >= 0)
            {
                // A bare non-negative hour becomes a clock time so the DateTime check below
                // accepts it. For example, "7" becomes "7:00" and passes. "25" becomes "25:00" and
                // fails below. "14:30" is not an int, so it stays unchanged and is parsed as a
                // time.
                model.AlertSendingTime = selectedHour + ":00";
            }

            // This check runs after the conversion, so both an hour number and a full time string
            // are accepted.
            if (!DateTime.TryParse(model.AlertSendingTime, out DateTime _))
            {
                ModelState.AddModelError(nameof(model.AlertSendingTime), Resources.Localization.EnterValidTime);
            }

            if (!ModelState.IsValid)
            {
                ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/administration/asset-management/settings/electronic-handover-forms");
                return View(model);
            }

            model.Save();

            return RedirectToAction("Index", "SettingsAM");
        }

        /// <summary>
        /// The rule type is bound from the request. There is no override, so the class-level roles
        /// apply.
        /// </summary>
        public ActionResult EditEhfMessageTemplate(string text, string subject, TransferConfirmAlertRule.RuleType rule)
        {
            var model = new MessageTemplateModel { Subject = subject, TextBody = text, EhfRuleType = rule };

            ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/administration/asset-management/settings/electronic-handover-forms-message-template");

            return PartialView("~/Views/SettingsAM/_MessageTemplate.cshtml", model);
        }

        #endregion

        #region Web-based Assigned Asset Check

        /// <summary>
        /// Needs the IA module in addition to AM. fromNotification is handed to the view through
        /// ViewBag.
        /// </summary>
        [OverrideAuthorization]
        [AccessAuthorize(Roles = "Administrator,AssetAdministrator,AssetManager,Accountant,SettingsManager", RequiredModules = AccessAuthorizeAttribute.ModulesCombination.AMandIA)]
        public ActionResult WebBasedAssignedAssetCheck(bool fromNotification = false)
        {
            ViewBag.Navigation = CommandsWrapper.SetCommands(CommandsForPage.AssetCheckSettingsIndex);
            ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/administration/asset-management/settings/web-asset-check");

            ViewBag.fromNotification = fromNotification;

            return View("~/Views/AssetCheck/Settings.cshtml", new AssetCheckSettingsModel());
        }

        [OverrideAuthorization]
        [AccessAuthorize(Roles = "Administrator,AssetAdministrator,AssetManager,Accountant,SettingsManager", RequiredModules = AccessAuthorizeAttribute.ModulesCombination.AMandIA)]
        [HttpPost]
        [ValidateAntiForgeryToken]
        public ActionResult WebBasedAssignedAssetCheck(AssetCheckSettingsModel model)
        {
            // JavaScript is stripped before the comparisons below, so the stripped text is what
            // gets compared with the Old* values and stored.
            model.NotificationText = model.NotificationText.StripJavaScript(true);
            model.FormText = model.FormText.StripJavaScript(true);

            // Each string is written only when it differs from the value the form posted as its
            // previous version, so unchanged texts cause no write.
            if (model.FormText != model.OldFormText)
                tString.SetString(StringTypes.WbAcFormText, model.FormText);
            if (model.Subject != model.OldSubject)
                tString.SetString(StringTypes.WbAcNotificationSubject, model.Subject);
            if (model.NotificationText != model.OldNotificationText)
                tString.SetString(StringTypes.WbAcNotificationBody, model.NotificationText);

            // An empty sender falls back to the standard sender address, so a sender address is
            // written on every POST.
            if (String.IsNullOrEmpty(model.From))
                model.From = DbProperty.MimerexStandardSenderAddress;
            DbProperty.Inventory_SenderAddress = model.From;

            return RedirectToAction("Index", "SettingsAM");
        }

        #endregion

        #region Configuration > Asset Management > SCCM Connections

        /// <summary>
        /// Needs the MEMC module in addition to AM. Only a GET exists here; it renders a new view
        /// model with the SCCM navigation commands.
        /// </summary>
        [OverrideAuthorization]
        [AccessAuthorize(Roles = "Administrator,SettingsManager", RequiredModules = AccessAuthorizeAttribute.ModulesCombination.AMandMEMC)]
        public ActionResult SccmConnections()
        {
            ViewBag.Navigation = CommandsWrapper.SetCommands(CommandsForPage.SccmConnectionsIndex);
            ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/administration/asset-management/settings/ms-sccm-connections");
            var viewModel = new SccmConnectionsViewModel();
            return View("~/Views/Admin/SettingsAM/SccmConnections.cshtml", viewModel);
        }
        #endregion
    }
}
