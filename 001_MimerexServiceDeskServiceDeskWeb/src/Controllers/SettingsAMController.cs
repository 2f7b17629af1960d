/*
 * Serves the asset-management settings pages: each settings area has a GET action that loads its
 * model and renders a view, and a POST action that validates, saves and redirects back to Index.
 * Authorization is set once on the class, but the actions marked OverrideAuthorization replace it
 * with their own role and module rules. On POST, the shared pattern is to fill ModelState,
 * re-render the same view with the posted model if it holds errors, and otherwise save and
 * redirect, so nothing is saved after a failed check.
 */
using System;
using System.Net;
using System.Web.Mvc;
using Mimerex.API.Common;
using Mimerex.API.Common.Model.Database;
using Mimerex.Global;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Admin.SccmConnection;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.AssetCheck;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Commands;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.SettingsAM;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Service.Admin;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Service.Admin.Implementation;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Service.Implementation;
using Mimerex.ServiceDesk.ServiceDeskWebApp.ViewModels.Admin.SettingsAM;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Controllers
{
    /// <summary>
    /// By default this rule lets only Administrator and SettingsManager in, and it also requires
    /// the AM module; any action without OverrideAuthorization inherits it.
    /// </summary>
    [AccessAuthorize(Roles = "Administrator,SettingsManager", RequiredModules = AccessAuthorizeAttribute.ModulesCombination.AM)]
    public class SettingsAMController : Infrastructure.Controller
    {
        /// <summary>
        /// Passes the SettingsAM site id and the Admin app id to the base controller for every
        /// action in this class.
        /// </summary>
        public SettingsAMController()
            : base(SiteIds.SettingsAM, AppIds.Admin)
        {
        }

        /// <summary>
        /// OverrideAuthorization drops the class-level rule, so Index is also open to
        /// AssetAdministrator, AssetManager and Accountant.
        /// </summary>
        [OverrideAuthorization]
        [AccessAuthorize(Roles = "Administrator,AssetAdministrator,AssetManager,Accountant,SettingsManager", RequiredModules = AccessAuthorizeAttribute.ModulesCombination.AM)]
        public ActionResult Index()
        {
            ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/administration/asset-management/settings");
            return View(new AdminAmSettingsSitesModel());
        }

        public ActionResult GeneralSettings()
        {
            ViewBag.Navigation = CommandsWrapper.SetCommands(CommandsForPage.OnlySubmitSave);
            ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/administration/asset-management/settings/general");

            GeneralSettingsModel model = GeneralSettingsModel.Get();
            return View(model);
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public ActionResult GeneralSettings(GeneralSettingsModel model)
        {
            // Navigation is set before validation because both outcomes need it set: the
            // re-rendered view on failure and the normal path.
            ViewBag.Navigation = CommandsWrapper.SetCommands(CommandsForPage.OnlySubmitSave);

            // Model-specific checks add their errors to ModelState, so the IsValid test below
            // covers both binding errors and these rules.
            model.Validate(ModelState);

            if (!ModelState.IsValid)
            {
                // HelpUrl is set only on the failure branch, because the success path redirects
                // and renders no view.
                ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/administration/asset-management/settings/general");
                return View(model);
            }

            model.Save();


            return RedirectToAction("Index", "SettingsAM");
        }

        public ActionResult DetectionSettings()
        {
            ViewBag.Navigation = CommandsWrapper.SetCommands(CommandsForPage.OnlySubmitSave);
            ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/administration/asset-management/settings/detection");

            DetectionSettingsModel model = DetectionSettingsModel.Get();
            return View(model);
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public ActionResult DetectionSettings(DetectionSettingsModel model)
        {
            ViewBag.Navigation = CommandsWrapper.SetCommands(CommandsForPage.OnlySubmitSave);

            // This action checks only the ModelState produced by model binding and calls no
            // model-level Validate before saving.
            if (!ModelState.IsValid)
            {
                ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/administration/asset-management/settings/detection");
                return View(model);
            }

            model.Save();

            return RedirectToAction("Index", "SettingsAM");
        }

        public ActionResult ComputerIdentification()
        {
            ViewBag.Navigation = CommandsWrapper.SetCommands(CommandsForPage.OnlySubmitSave);
            ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/administration/asset-management/settings/identification");

            // The service is created per request, and the view receives whatever Get returns.
            IComputerIdentificationService computerIdentificationService = new ComputerIdentificationService();
            return View(computerIdentificationService.Get());
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public ActionResult ComputerIdentification(ComputerIdentificationModel model)
        {
            ViewBag.Navigation = CommandsWrapper.SetCommands(CommandsForPage.OnlySubmitSave);

            model.Save();

            return RedirectToAction("Index", "SettingsAM");
        }

        /// <summary>
        /// This action requires the AMandSAM module combination, which is narrower than the class
        /// default of AM alone.
        /// </summary>
        [OverrideAuthorization]
        [AccessAuthorize(Roles = "Administrator,SettingsManager", RequiredModules = AccessAuthorizeAttribute.ModulesCombination.AMandSAM)]
        public ActionResult SamAlertRules()
        {
            ViewBag.Navigation = CommandsWrapper.SetCommands(CommandsForPage.OnlySubmitSave);
            ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/administration/asset-management/settings/sam-alerting");

            SamAlertRulesModel model = SamAlertRulesModel.Get();

            return View(model);
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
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

            // ShowWarningForNoSenderOrSmtp runs after Save, and its result travels to Index as the
            // showMessage route value.
            return RedirectToAction("Index", "SettingsAM", new { showMessage = SamAlertRulesModel.ShowWarningForNoSenderOrSmtp() });
        }

        [OverrideAuthorization]
        [AccessAuthorize(Roles = "Administrator,SettingsManager", RequiredModules = AccessAuthorizeAttribute.ModulesCombination.AMandSAM)]
        public ActionResult EditSamAlertNotification(string subject, string text, int ruleId)
        {
            // The partial view is built only from the query values, with nothing loaded from
            // storage. For example, ruleId 5 with an empty subject gives a model with RuleId 5 and
            // an empty Subject.
            SamAlertNotificationModel model = new SamAlertNotificationModel
            {
                Subject = subject,
                TextBody = text,
                RuleId = ruleId
            };

            ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/administration/asset-management/settings/sam-alerting-message-template");
            return PartialView("~/Views/SettingsAM/_SamAlertNotification.cshtml", model);
        }

        public ActionResult ElectronicHandoverForms()
        {
            // When the feature is not activated, the request ends with 403 Forbidden before any
            // model is loaded.
            if (!ActivationHelper.IsElectronicHandoverFormsActivated)
            {
                throw new CustomHttpException(HttpStatusCode.Forbidden);
            }

            ViewBag.Navigation = CommandsWrapper.SetCommands(CommandsForPage.OnlySubmitSave);
            ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/administration/asset-management/settings/electronic-handover-forms");

            ElectronicHandoverFormsModel model = ElectronicHandoverFormsModel.Get();

            return View(model);
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public ActionResult ElectronicHandoverForms(ElectronicHandoverFormsModel model)
        {
            ViewBag.Navigation = CommandsWrapper.SetCommands(CommandsForPage.OnlySubmitSave);

            // A delay is required only when its alert flag is set. For example, with
            // AlertRecipient true, a delay of null or 0 adds an error and 3 passes; with the flag
            // false, the delay is ignored.
            if (model.AlertRecipient && (!model.AlertRecipientAfterDays.HasValue || model.AlertRecipientAfterDays.Value <= 0))
            {
                ModelState.AddModelError("AlertRecipientAfterDays", Localization.EnterPositiveNumericValue);
            }

            if (model.AlertTransferringPerson && (!model.AlertTransferringPersonAfterDays.HasValue || model.AlertTransferringPersonAfterDays.Value <= 0))
            {
                ModelState.AddModelError("AlertTransferringPersonAfterDays", Localization.EnterPositiveNumericValue);
            }

            // A team alert needs both a positive delay and a role, and both errors can be reported
            // in the same post.
            if (model.AlertTeam)
            {
                if (!model.AlertTeamAfterDays.HasValue || (model.AlertTeamAfterDays.HasValue && model.AlertTeamAfterDays.Value <= 0))
                {
                    ModelState.AddModelError("AlertTeamAfterDays", Localization.EnterPositiveNumericValue);
                }

                if (!model.AlertTeamRoleId.HasValue)
                {
                    ModelState.AddModelError("AlertTeamRoleId", Localization.ChooseRole);
                }
            }

            // The repeat interval follows the same rule: it must be positive, but only when
            // repeating is switched on.
            if (model.AlertTeamAutomaticallyRepeat && (!model.AlertTeamAutomaticallyRepeatAfterDays.HasValue || model.AlertTeamAutomaticallyRepeatAfterDays.Value <= 0))
            {
                ModelState.AddModelError("AlertTeamAutomaticallyRepeatAfterDays", Localization.EnterPositiveNumericValue);
            }

            // The sending time is checked whatever the alert flags are set to.
            if (!model.IsSendingTimeValid())
            {
                ModelState.AddModelError("AlertSendingTime", Localization.EnterValidTime);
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
        /// The partial view is built the same way as EditSamAlertNotification's, but it carries an
        /// EHF rule type in place of a rule id. The action has no OverrideAuthorization, so it
        /// keeps the class-level rule.
        /// </summary>
        public ActionResult EditEhfMessageTemplate(string text, string subject, TransferConfirmAlertRule.RuleType rule)
        {
            MessageTemplateModel model = new MessageTemplateModel
            {
                Subject = subject,
                TextBody = text,
                EhfRuleType = rule
            };

            ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/administration/asset-management/settings/electronic-handover-forms-message-template");
            return PartialView("~/Views/SettingsAM/_MessageTemplate.cshtml", model);
        }

        /// <summary>
        /// This action requires the AMandIA module combination and allows the wider role list also
        /// used by Index.
        /// </summary>
        [OverrideAuthorization]
        [AccessAuthorize(Roles = "Administrator,AssetAdministrator,AssetManager,Accountant,SettingsManager", RequiredModules = AccessAuthorizeAttribute.ModulesCombination.AMandIA)]
        public ActionResult WebBasedAssignedAssetCheck(bool fromNotification = false)
        {
            ViewBag.Navigation = CommandsWrapper.SetCommands(CommandsForPage.AssetCheckSettingsIndex);
            ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/administration/asset-management/settings/web-asset-check");
            // fromNotification only reaches the view through ViewBag, and it defaults to false
            // when the query leaves it out.
            ViewBag.fromNotification = fromNotification;

            // The view path is explicit because the view lives in the AssetCheck folder, not in
            // this controller's folder.
            return View("~/Views/AssetCheck/Settings.cshtml", new AssetCheckSettingsModel());
        }

        [OverrideAuthorization]
        [AccessAuthorize(Roles = "Administrator,AssetAdministrator,AssetManager,Accountant,SettingsManager", RequiredModules = AccessAuthorizeAttribute.ModulesCombination.AMandIA)]
        [HttpPost]
        [ValidateAntiForgeryToken]
        public ActionResult WebBasedAssignedAssetCheck(AssetCheckSettingsModel model)
        {
            // Script content is stripped before the comparisons below, so the stripped text is
            // both what gets compared and what gets stored. Subject is not stripped.
            model.NotificationText = StringLib.StripJavaScript(model.NotificationText);
            model.FormText = StringLib.StripJavaScript(model.FormText);

            // Each text is written only when it differs from the Old value posted with the form,
            // so unchanged fields cause no write. Each text uses its own fixed numeric key.
            if (model.FormText != model.OldFormText)
            {
                tString.SetString(76, model.FormText);
            }

            if (model.Subject != model.OldSubject)
            {
                tString.SetString(77, model.Subject);
            }

            if (model.NotificationText != model.OldNotificationText)
            {
                tString.SetString(78, model.NotificationText);
            }

            // A null or empty sender falls back to the standard sender address, so the stored
            // inventory sender address is always set from one or the other.
            if (string.IsNullOrEmpty(model.From))
            {
                model.From = DbProperty.MimerexStandardSenderAddress;
            }
            // Unlike the texts, the sender address is written on every post, whether it changed or
            // not.
            DbProperty.Inventory_SenderAddress = model.From;

            return RedirectToAction("Index", "SettingsAM");
        }

        [OverrideAuthorization]
        [AccessAuthorize(Roles = "Administrator,SettingsManager", RequiredModules = AccessAuthorizeAttribute.ModulesCombination.AMandSCCM)]
        public ActionResult SccmConnections()
        {
            ViewBag.Navigation = CommandsWrapper.SetCommands(CommandsForPage.SccmConnectionsIndex);
            ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/administration/asset-management/settings/ms-sccm-connector");

            SccmConnectionsViewModel model = new SccmConnectionsViewModel();
            // The view is given by full path because it lives under Views/Admin/SettingsAM, not
            // under Views/SettingsAM.
            return View("~/Views/Admin/SettingsAM/SccmConnections.cshtml", model);
        }
    }
}
