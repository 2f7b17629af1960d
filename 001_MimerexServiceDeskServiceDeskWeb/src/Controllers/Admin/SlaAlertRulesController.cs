/*
 * Handles the administration screens for SLA alert rules: listing the rules of one SLA, serving
 * the create and edit forms as partial views, validating and saving a posted rule, removing rules
 * and showing the sender-address form. The GET edit action works out the notification type and
 * sending mode from which stored hour fields are non-null. The POST action does the reverse: it
 * checks only the fields of the chosen type, converts the entered times to numbers, clears the
 * fields of the other types and splits the receivers into two lists by comparing them with the old
 * receivers posted in the form. A successful save returns JSON; a failed one redisplays the form
 * with model errors.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.Mvc;
using Mimerex.API;
using Mimerex.API.Common;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Attributes;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Commands;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Slas;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;
using Newtonsoft.Json;
using Controller = Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Controller;
using static Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Slas.EditSlaAlertRulesModel;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Controllers.Admin
{
    /// <summary>Administration of SlaAlertRules</summary>
    [AccessAuthorize(
        Roles = "Administrator,SectionAdmin,SettingsManager",
        RequiredModules = AccessAuthorizeAttribute.ModulesCombination.SD)]
    public class SlaAlertRulesController : Controller
    {
        /// <summary>
        /// Passes an empty string and the admin application id to the shared base controller.
        /// </summary>
        public SlaAlertRulesController() : base(string.Empty, AppIds.Admin) { }

        /// <summary>
        /// Builds the page navigation for this SLA and renders the rule list for the same slaId.
        /// </summary>
        public ActionResult Index(int slaId)
        {
            ViewBag.Navigation = CommandsWrapper.SetCommands(CommandsForPage.SlaAlertRulesIndex, slaId);
            ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/administration/service-desk/sla/detail/notice");

            return View("~/Views/SlaAlertRules/Index.cshtml", new SlaAlertRulesModel(slaId));
        }

        // GET: Admin/SlaAlertRules/CreateRule
        public ActionResult CreateRule(int slaId)
        {
            // Uses id 0, the same value the save path checks in its catch block to detect a new
            // rule. The new rule starts as an Inactivity notice, sent individually and not
            // repeated. The sender address is prefilled from the database property because summary
            // mode cannot be saved without one.
            EditSlaAlertRulesModel model = EditSlaAlertRulesModel.Get(0);
            model.SlaAlertFromEmail = DbProperty.SlaAlert_FromEmail;
            model.liSlaId = slaId;
            model.NotificationType = (int)eTypeOfNotification.Inactivity;
            model.NotificationSendIndividually = true;
            model.NotificationSendRepeat = false;
            ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/administration/service-desk/sla/detail/notice-notice");

            return PartialView("~/Views/SlaAlertRules/_Edit.cshtml", model);
        }

        // GET: Admin/SlaAlertRules/EditRule
        public ActionResult EditRule(int ruleId)
        {
            EditSlaAlertRulesModel model = EditSlaAlertRulesModel.Get(ruleId);

            // The checks run in a fixed order, so InternalTarget wins over Deadline, then
            // FirstReaction. If none is set the rule is shown as Inactivity. The save path leaves
            // at most one of these fields set.
            if (model.InternalTargetExpireHours != null)
            {
                model.NotificationType = (int)eTypeOfNotification.InternalTarget;
            }
            else if (model.fDeadlineExpireHours != null)
            {
                model.NotificationType = (int)eTypeOfNotification.Deadline;
            }
            else if (model.FirstReactionExpireHours != null)
            {
                model.NotificationType = (int)eTypeOfNotification.FirstReaction;
            }
            else
            {
                model.NotificationType = (int)eTypeOfNotification.Inactivity;
            }

            // A rule counts as individual when it has no summary hour or when it repeats. For
            // example, summary hour set and repeat null gives false (summary mode), and summary
            // hour null gives true. Repeat is on exactly when repeat hours are stored.
            model.NotificationSendIndividually = model.fSummarySendHour == null || model.fRepeatEveryHours != null ? true : false;
            model.NotificationSendRepeat = model.fRepeatEveryHours != null ? true : false;
            ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/administration/service-desk/sla/detail/notice-notice");

            return PartialView("~/Views/SlaAlertRules/_Edit.cshtml", model);
        }

        /// <summary>Change Sla rules</summary>
        [HttpPost]
        [ValidateAntiForgeryToken]
        public ActionResult EditRule(EditSlaAlertRulesModel model, string ReceiverData)
        {
            ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/administration/service-desk/sla/detail/notice-notice");

            // Only the time field of the selected notification type is required and
            // format-checked. An empty field gets FillInThisField; otherwise a failed
            // IsCorrectTimeFormat gets InvalidFormat.
            if (model.NotificationType == (int)eTypeOfNotification.Inactivity)
            {
                if (model.InactiveHours == null)
                {
                    ModelState.AddModelError(nameof(model.InactiveHours), Localization.FillInThisField);
                }
                else if (!IsCorrectTimeFormat(model.InactiveHours))
                {
                    ModelState.AddModelError(nameof(model.InactiveHours), Localization.InvalidFormat);
                }
            }
            else if (model.NotificationType == (int)eTypeOfNotification.FirstReaction)
            {
                if (model.FirstReaction == null)
                {
                    ModelState.AddModelError(nameof(model.FirstReaction), Localization.FillInThisField);
                }
                else if (!IsCorrectTimeFormat(model.FirstReaction))
                {
                    ModelState.AddModelError(nameof(model.FirstReaction), Localization.InvalidFormat);
                }
            }
            else if (model.NotificationType == (int)eTypeOfNotification.Deadline)
            {
                if (model.Deadline == null)
                {
                    ModelState.AddModelError(nameof(model.Deadline), Localization.FillInThisField);
                }
                else if (!IsCorrectTimeFormat(model.Deadline))
                {
                    ModelState.AddModelError(nameof(model.Deadline), Localization.InvalidFormat);
                }
            }
            else if (model.NotificationType == (int)eTypeOfNotification.InternalTarget)
            {
                if (model.InternalTarget == null)
                {
                    ModelState.AddModelError(nameof(model.InternalTarget), Localization.FillInThisField);
                }
                else if (!IsCorrectTimeFormat(model.InternalTarget))
                {
                    ModelState.AddModelError(nameof(model.InternalTarget), Localization.InvalidFormat);
                }
            }

            // The repeat interval is checked only when both repeat and e-mail sending are
            // selected.
            if (model.NotificationSendRepeat && model.SendByEmail)
            {
                if (model.Repeat == null)
                {
                    ModelState.AddModelError(nameof(model.Repeat), Localization.FillInThisField);
                }
                else if (!IsCorrectTimeFormat(model.Repeat))
                {
                    ModelState.AddModelError(nameof(model.Repeat), Localization.InvalidFormat);
                }
            }

            if (!model.NotificationSendIndividually && model.SendByEmail)
            {
                // A bare non-negative hour is rewritten to clock form, e.g. "8" becomes "8:00",
                // before DateTime.TryParse checks it. Negative numbers are not rewritten.
                if (int.TryParse(model.Summary, out int res) && res >= 0)
                {
                    model.Summary = res + ":00";
                }

                if (model.Summary == null)
                {
                    ModelState.AddModelError(nameof(model.Summary), Localization.FillInThisField);
                }
                else if (!DateTime.TryParse(model.Summary, out DateTime result))
                {
                    ModelState.AddModelError(nameof(model.Summary), Localization.InvalidFormat);
                }
            }

            // Summary sending by e-mail needs a sender address. The error is recorded under
            // SenderAddressFilled.
            if (!model.NotificationSendIndividually && string.IsNullOrEmpty(model.SlaAlertFromEmail) && model.SendByEmail)
            {
                ModelState.AddModelError(nameof(model.SenderAddressFilled), Localization.RuleCanNotBeSaved);
            }

            // ReceiverData holds JSON objects without the surrounding brackets, so wrapping it in
            // "[" and "]" makes an array. An empty value gives "[]", an empty list. The list is
            // put on the model before the validity check so a redisplayed form keeps the chosen
            // receivers.
            List<SuggestUserOrGroupModel> slaRuleReceivers = JsonConvert.DeserializeObject<List<SuggestUserOrGroupModel>>(string.Concat("[", ReceiverData, "]"));
            model.SlaRuleReceivers = slaRuleReceivers;

            if (!ModelState.IsValid)
            {
                return PartialView("~/Views/SlaAlertRules/_Edit.cshtml", model);
            }

            // Receivers are kept only for the Custom role choice. With any other choice the new
            // list is emptied, so every old receiver ends up in forSave below.
            if (model.liToRoleStringId != (int)eRoleMember.Custom)
            {
                slaRuleReceivers = new List<SuggestUserOrGroupModel>();
            }

            // Exactly one of the four hour fields gets a value for the chosen type, and the rest
            // are nulled. The GET action relies on this when it infers the type. The inactive role
            // id is kept only for Inactivity rules.
            if (model.NotificationType == (int)eTypeOfNotification.Inactivity)
            {
                model.fInactiveHours = ConvertTimeToDouble(model.InactiveHours);
                model.FirstReactionExpireHours = null;
                model.fDeadlineExpireHours = null;
                model.InternalTargetExpireHours = null;
            }
            else if (model.NotificationType == (int)eTypeOfNotification.FirstReaction)
            {
                model.fInactiveHours = null;
                model.FirstReactionExpireHours = ConvertTimeToDouble(model.FirstReaction);
                model.fDeadlineExpireHours = null;
                model.InternalTargetExpireHours = null;
                model.liInactiveRoleStringId = null;
            }
            else if (model.NotificationType == (int)eTypeOfNotification.Deadline)
            {
                model.fInactiveHours = null;
                model.FirstReactionExpireHours = null;
                model.fDeadlineExpireHours = ConvertTimeToDouble(model.Deadline);
                model.InternalTargetExpireHours = null;
                model.liInactiveRoleStringId = null;
            }
            else if (model.NotificationType == (int)eTypeOfNotification.InternalTarget)
            {
                model.fInactiveHours = null;
                model.FirstReactionExpireHours = null;
                model.fDeadlineExpireHours = null;
                model.InternalTargetExpireHours = ConvertTimeToDouble(model.InternalTarget);
                model.liInactiveRoleStringId = null;
            }

            // Repeat hours are stored only for repeated e-mail sending; otherwise they are
            // cleared.
            if (model.NotificationSendRepeat && model.SendByEmail)
            {
                model.fRepeatEveryHours = ConvertTimeToDouble(model.Repeat);
            }
            else
            {
                model.fRepeatEveryHours = null;
            }

            // Summary mode and repeat cannot both be stored. Summary mode clears the repeat hours,
            // and individual or non-e-mail rules clear the summary hour. This keeps the GET
            // inference consistent.
            if (model.NotificationSendIndividually || !model.SendByEmail)
            {
                model.fSummarySendHour = null;
            }
            else
            {
                model.fRepeatEveryHours = null;

                if (!string.IsNullOrEmpty(model.Summary))
                {
                    // The GetUtcSendingTimeDouble extension turns the validated summary text into
                    // the stored numeric hour.
                    model.fSummarySendHour = model.Summary.GetUtcSendingTimeDouble();
                }
                else
                {
                    model.fSummarySendHour = null;
                }
            }

            List<SuggestUserOrGroupModel> forSave;
            List<SuggestUserOrGroupModel> forAdd;
            // Receivers match on the Id and IsPerson pair, so a person and a role with the same Id
            // are different. forSave takes old receivers missing from the new list, and forAdd
            // takes new receivers missing from the old one. For example, old {person 1, role 2}
            // and new {role 2, person 3} give forSave {person 1} and forAdd {person 3}.
            if (string.IsNullOrEmpty(model.oldSlaRuleReceivers))
            {
                forSave = new List<SuggestUserOrGroupModel>();
                forAdd = slaRuleReceivers;
            }
            else
            {
                List<SuggestUserOrGroupModel> oldSlaAlertReceivers = JsonConvert.DeserializeObject<List<SuggestUserOrGroupModel>>(model.oldSlaRuleReceivers);
                forSave = oldSlaAlertReceivers.Where(x2 => !slaRuleReceivers.Any(x1 => x1.Id == x2.Id && x1.IsPerson == x2.IsPerson)).ToList();
                forAdd = slaRuleReceivers.Where(x1 => !oldSlaAlertReceivers.Any(x2 => x2.Id == x1.Id && x2.IsPerson == x1.IsPerson)).ToList();
            }

            // Each list is split into comma-joined person ids and role ids for CreateOrUpdate. An
            // empty list gives an empty string.
            string personsIdsToSave = string.Join(",", forSave.Where(x => x.IsPerson).Select(y => y.Id));
            string rolesIdsToSave = string.Join(",", forSave.Where(x => !x.IsPerson).Select(y => y.Id));
            string personsIdsToAdd = string.Join(",", forAdd.Where(x => x.IsPerson).Select(y => y.Id));
            string rolesIdsToAdd = string.Join(",", forAdd.Where(x => !x.IsPerson).Select(y => y.Id));

            // This runs after the receiver lists are built, so clearing the role does not affect
            // the Custom check above.
            if (!model.SendByEmail)
            {
                model.liToRoleStringId = null;
            }

            try
            {
                // The duplicate check runs before saving. Success returns the number 1 as JSON
                // instead of a view.
                if (tSlaAlertRule.RuleIsNotAlreadyInDatabase(model))
                {
                    tSlaAlertRule.CreateOrUpdate(model, personsIdsToSave, rolesIdsToSave, personsIdsToAdd, rolesIdsToAdd);

                    return Json(1);
                }
                else
                {
                    ModelState.AddModelError(nameof(model.AlreadyInDb), Localization.AlreadyInDb);

                    return PartialView("~/Views/SlaAlertRules/_Edit.cshtml", model);
                }
            }
            catch (Models.Exceptions.ValidationException ex)
            {
                ModelState.AddModelError(string.Empty, ex.Message);

                // For a new rule the partial view is found by the default lookup from the action
                // name. Existing rules use the explicit _Edit path.
                if (model.id == 0)
                {
                    return PartialView(model);
                }
                else
                {
                    return PartialView("~/Views/SlaAlertRules/_Edit.cshtml", model);
                }
            }
        }

        /// <summary>Remove SlaRules</summary>
        [HttpPost]
        [ValidateAntiForgeryToken]
        public ActionResult RemoveRules(string rulesIds, int ruleSlaId)
        {
            // The ids string is passed on unchanged, and null or empty skips removal. Either way
            // the browser is redirected to the rule list of ruleSlaId.
            if (!string.IsNullOrEmpty(rulesIds))
            {
                tSla.RemoveRule(rulesIds);
            }

            return RedirectToAction("Index", "SlaAlertRules", new { slaId = ruleSlaId });
        }

        /// <summary>
        /// Only fills a sender model with the given address for the _SetSender form. Nothing is
        /// saved here.
        /// </summary>
        public ActionResult SetSender(string senderAddress)
        {
            SlaAlertRuleSender model = new SlaAlertRuleSender();
            model.SenderAddress = senderAddress;

            ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/administration/service-desk/sla/detail/sender");

            return PartialView("_SetSender", model);
        }
    }
}
