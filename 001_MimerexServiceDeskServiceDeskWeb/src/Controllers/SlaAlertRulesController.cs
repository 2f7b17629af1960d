/*
 * An MVC controller that manages the alert rules of one SLA: it shows the rule list, serves the
 * create and edit form, validates and saves a posted rule, removes rules, and shows the sender
 * dialog. The GET actions fill an EditSlaAlertRulesModel and pick its NotificationType from
 * whichever stored hour value is set. The POST action validates only the text field that matches
 * that type, converts it to hours, and nulls the fields of the other types, so a later GET picks
 * the same type again. Receivers are compared with the previously stored list, and only the
 * additions and removals go to tSlaAlertRule.CreateOrUpdate.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Web.Mvc;
using System.Web.UI;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Commands;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.DataTables;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Dictionaries;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Users;
using Dapper;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Slas;
using Microsoft.IdentityModel.Protocols;
using DataTable = Mimerex.ServiceDesk.ServiceDeskWebApp.Models.DataTables.DataTable;
using Controller = Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Controller;
using System.Security.Policy;
using Newtonsoft.Json;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Caching;
using Mimerex.API;
using Mimerex.API.Common;
using Mimerex.API.ORM;
using Mimerex.API.Sec;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Controllers
{
    [AccessAuthorize(Roles = "Administrator,SectionAdmin,SettingsManager", RequiredModules = AccessAuthorizeAttribute.ModulesCombination.SD)]
    public class SlaAlertRulesController : Controller
    {
        public SlaAlertRulesController() : base(string.Empty, AppIds.Admin)
        {

        }

        /// <summary>
        /// Renders the rule list for the given SLA, with navigation commands built from the same
        /// slaId.
        /// </summary>
        public ActionResult Index(int slaId)
        {
            ViewBag.Navigation = CommandsWrapper.SetCommands(CommandsForPage.SlaAlertRulesIndex, slaId);
            ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/administration/service-desk/sla/detail/notice");
            return View("~/Views/SlaAlertRules/Index.cshtml", new SlaAlertRulesModel(slaId));
        }

        /// <summary>
        /// Get(0) yields a blank model for a new rule; the defaults below select the inactivity
        /// trigger (type 1), individual sending and no repetition.
        /// </summary>
        public ActionResult CreateRule(int slaId)
        {
            EditSlaAlertRulesModel model = EditSlaAlertRulesModel.Get(0);
            // The sender address is copied from the stored property so the form can show whether
            // one is configured; the POST rejects summary mode when it is empty.
            model.SlaAlertFromEmail = DbProperty.SlaAlert_FromEmail;
            model.liSlaId = slaId;
            model.NotificationType = 1; 
            model.NotificationSendIndividually = true;
            model.NotificationSendRepeat = false;
            ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/administration/service-desk/sla/detail/notice-notice");
            return PartialView("~/Views/SlaAlertRules/_Edit.cshtml", model);
        }

        /// <summary>
        /// The notification type is not stored directly but derived from which expire-hours value
        /// is non-null, checked in the order 4, 3, 2, then 1; if several were set, the internal
        /// target wins.
        /// </summary>
        public ActionResult EditRule(int ruleId)
        {
            EditSlaAlertRulesModel model = EditSlaAlertRulesModel.Get(ruleId);

            if (model.InternalTargetExpireHours != null)
            {
                model.NotificationType = 4;
            }
            else if (model.fDeadlineExpireHours != null)
            {
                model.NotificationType = 3;
            }
            else if (model.FirstReactionExpireHours != null)
            {
                model.NotificationType = 2;
            }
            else
            {
                model.NotificationType = 1;
            }

            // Individual sending holds when no summary hour is stored or a repeat interval exists,
            // e.g. summary 8 with repeat null gives false, while any repeat value gives true.
            model.NotificationSendIndividually = model.fSummarySendHour == null || model.fRepeatEveryHours != null ? true : false;
            model.NotificationSendRepeat = model.fRepeatEveryHours != null ? true : false;

            ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/administration/service-desk/sla/detail/notice-notice");
            return PartialView("~/Views/SlaAlertRules/_Edit.cshtml", model);
        }

        /// <summary>
        /// Returns Json(1) on success; every other outcome re-renders the edit partial with its
        /// ModelState errors.
        /// </summary>
        [HttpPost]
        [ValidateAntiForgeryToken]
        public ActionResult EditRule(EditSlaAlertRulesModel model, string ReceiverData)
        {
            ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/administration/service-desk/sla/detail/notice-notice");

            // Only serves as the out target of the summary TryParse below; the stored summary hour
            // is computed separately.
            TimeSpan fSummarySendHour = new TimeSpan();
            // SetHours is treated as returning null for a missing value and an empty string for an
            // unparseable one, giving a "fill in" or "invalid format" error respectively; only the
            // field of the selected type is checked.
            if (model.NotificationType == 1)
            {
                model.InactiveHours = EditSlaAlertRulesModel.SetHours(model.InactiveHours);
                if (model.InactiveHours == null)
                {
                    this.ModelState.AddModelError("InactiveHours", Localization.FillInThisField);
                }
                else if (string.IsNullOrEmpty(model.InactiveHours))
                {
                    this.ModelState.AddModelError("InactiveHours", Localization.InvalidFormat);
                }
            }

            if (model.NotificationType == 2)
            {
                model.FirstReaction = EditSlaAlertRulesModel.SetHours(model.FirstReaction);
                if (model.FirstReaction == null)
                {
                    this.ModelState.AddModelError("FirstReaction", Localization.FillInThisField);
                }
                else if (string.IsNullOrEmpty(model.FirstReaction))
                {
                    this.ModelState.AddModelError("FirstReaction", Localization.InvalidFormat);
                }               
            }

            if (model.NotificationType == 3)
            {
                model.Deadline = EditSlaAlertRulesModel.SetHours(model.Deadline);
                if (model.Deadline == null)
                {
                    this.ModelState.AddModelError("Deadline", Localization.FillInThisField);
                }
                else if (string.IsNullOrEmpty(model.Deadline))
                {
                    this.ModelState.AddModelError("Deadline", Localization.InvalidFormat);
                }
            }

            if (model.NotificationType == 4)
            {
                model.InternalTarget = EditSlaAlertRulesModel.SetHours(model.InternalTarget);
                if (model.InternalTarget == null)
                {
                    this.ModelState.AddModelError("InternalTarget", Localization.FillInThisField);
                }
                else if (string.IsNullOrEmpty(model.InternalTarget))
                {
                    this.ModelState.AddModelError("InternalTarget", Localization.InvalidFormat);
                }
            }

            // The repeat interval is validated only when repetition is switched on.
            if (model.NotificationSendRepeat == true)
            {
                model.Repeat = EditSlaAlertRulesModel.SetHours(model.Repeat);
                if (model.Repeat == null)
                {
                    this.ModelState.AddModelError("Repeat", Localization.FillInThisField);
                }
                else if (string.IsNullOrEmpty(model.Repeat))
                {
                    this.ModelState.AddModelError("Repeat", Localization.InvalidFormat);
                }
            }

            int hour = 0;
            if (model.NotificationSendIndividually == false)
            {
                // A bare non-negative integer such as "8" is turned into "8:00" so
                // TimeSpan.TryParse and the later DateTime.Parse accept it as a time of day.
                if (int.TryParse(model.Summary, out hour) && hour >= 0)
                {
                    model.Summary = hour.ToString() + ":00";
                }

                if (model.Summary == null)
                {
                    this.ModelState.AddModelError("Summary", Localization.FillInThisField);
                }
                else if (!TimeSpan.TryParse(model.Summary, out fSummarySendHour))
                {
                    this.ModelState.AddModelError("Summary", Localization.InvalidFormat);
                }
            }

            // Summary mode requires a configured sender address; the error goes under a key that
            // is not a model property.
            if (model.NotificationSendIndividually == false && string.IsNullOrEmpty(model.SlaAlertFromEmail))
            {
                this.ModelState.AddModelError("SenderAddressFilled", Localization.RuleCanNotBeSaved);
            }

            // ReceiverData arrives as comma-separated JSON objects without brackets, so it is
            // wrapped into an array; a null or empty value gives an empty list. It is attached
            // before the validity check so a redisplayed form keeps the chosen receivers.
            List<SuggestUserOrGroupModel> receivers = Newtonsoft.Json.JsonConvert.DeserializeObject<List<SuggestUserOrGroupModel>>("[" + ReceiverData + "]");
            model.SlaRuleReceivers = receivers;
            
            if (!this.ModelState.IsValid)
            {
                return PartialView("~/Views/SlaAlertRules/_Edit.cshtml", model);
            }

            // Receivers are kept only for role string 29; for any other value the list is emptied,
            // which makes the diff below remove every previously stored receiver.
            if (model.liToRoleStringId != 29)
            {
                receivers = new List<SuggestUserOrGroupModel>();
            }

            // Only the selected type keeps its converted hour value and the others are nulled,
            // which keeps the precedence in the GET EditRule consistent; liInactiveRoleStringId
            // survives only for type 1.
            if (model.NotificationType == 1)
            {
                model.fInactiveHours = EditSlaAlertRulesModel.ConvertTimeToDouble(model.InactiveHours);
                model.FirstReactionExpireHours = null;
                model.fDeadlineExpireHours = null;
                model.InternalTargetExpireHours = null;
            }
            else if (model.NotificationType == 2)
            {
                model.fInactiveHours = null;
                model.FirstReactionExpireHours = EditSlaAlertRulesModel.ConvertTimeToDouble(model.FirstReaction);
                model.fDeadlineExpireHours = null;
                model.InternalTargetExpireHours = null;
                model.liInactiveRoleStringId = null;
            }
            else if (model.NotificationType == 3)
            {
                model.fInactiveHours = null;
                model.FirstReactionExpireHours = null;
                model.fDeadlineExpireHours = EditSlaAlertRulesModel.ConvertTimeToDouble(model.Deadline);
                model.InternalTargetExpireHours = null;
                model.liInactiveRoleStringId = null;
            }
            else if (model.NotificationType == 4)
            {
                model.fInactiveHours = null;
                model.FirstReactionExpireHours = null;
                model.fDeadlineExpireHours = null;
                model.InternalTargetExpireHours = EditSlaAlertRulesModel.ConvertTimeToDouble(model.InternalTarget);
                model.liInactiveRoleStringId = null;
            }

            if (model.NotificationSendRepeat == false)
            {
                model.fRepeatEveryHours = null;
            }
            else
            {
                model.fRepeatEveryHours = EditSlaAlertRulesModel.ConvertTimeToDouble(model.Repeat);
            }

            // In summary mode the repeat interval is cleared again even if it was set, matching
            // the GET rule that a stored repeat means individual sending.
            if (model.NotificationSendIndividually == true)
            {  
                model.fSummarySendHour = null;
            }
            else
            {
                model.fRepeatEveryHours = null;
                if (!String.IsNullOrEmpty(model.Summary))
                {
                    // The summary time is parsed as a local time, converted with ToUtc, and stored
                    // as fractional hours, e.g. a UTC result of 06:30 is stored as 6.5.
                    DateTime utcTime = DateTime.Parse(model.Summary).ToUtc();
                    model.fSummarySendHour = new TimeSpan(utcTime.Hour, utcTime.Minute, 0).TotalHours;
                }
                else
                {
                    model.fSummarySendHour = null;
                }                
            }

            // oldReceivers ends up holding the receivers to remove (stored before but no longer
            // chosen) and newReceivers the receivers to add (chosen now but not stored before);
            // two receivers match only when both Id and IsPerson are equal.
            List<SuggestUserOrGroupModel> oldReceivers;
            List<SuggestUserOrGroupModel> newReceivers;
            if (string.IsNullOrEmpty(model.oldSlaRuleReceivers))
            {
                oldReceivers = new List<SuggestUserOrGroupModel>();
                newReceivers = receivers;
            }
            else
            {
                List<SuggestUserOrGroupModel> oldSlaAlertReceivers = Newtonsoft.Json.JsonConvert.DeserializeObject<List<SuggestUserOrGroupModel>>(model.oldSlaRuleReceivers);
                oldReceivers = oldSlaAlertReceivers.Where(x2 => !receivers.Any(x1 => x1.Id == x2.Id && x1.IsPerson == x2.IsPerson)).ToList();
                newReceivers = receivers.Where(x1 => !oldSlaAlertReceivers.Any(x2 => x2.Id == x1.Id && x2.IsPerson == x1.IsPerson)).ToList();
            }

            // Each list is split into comma-joined user and group ids, e.g. new receivers {5,
            // person} and {7, group} give "5" and "7".
            string addIdUsers = string.Join(",", newReceivers.Where(x => x.IsPerson == true).Select(y => y.Id));
            string addIdGroups = string.Join(",", newReceivers.Where(x => x.IsPerson == false).Select(y => y.Id));
            string removeIdUsers = string.Join(",", oldReceivers.Where(x => x.IsPerson == true).Select(y => y.Id));
            string removeIdGroups = string.Join(",", oldReceivers.Where(x => x.IsPerson == false).Select(y => y.Id));
            // This runs after the receiver diff, so clearing the role here does not change which
            // receivers are added or removed.
            if (!model.SendByEmail) model.liToRoleStringId = null;

            try
            {
                // A rule that duplicates an existing one is rejected with a form error instead of
                // being saved.
                if (tSlaAlertRule.RuleIsNotAlreadyInDatabase(model))
                {
                    tSlaAlertRule.CreateOrUpdate(model, removeIdUsers, removeIdGroups, addIdUsers, addIdGroups);
                    return Json(1);
                }
                this.ModelState.AddModelError("AlreadyInDb", Localization.AlreadyInDb);
                return PartialView("~/Views/SlaAlertRules/_Edit.cshtml", model);
            }
            catch (Models.Exceptions.ValidationException ex)
            {                
                this.ModelState.AddModelError(string.Empty, ex.Message);
                if (model.id == 0)
                {
                    return PartialView(model); 
                }
                return PartialView("~/Views/SlaAlertRules/_Edit.cshtml", model);
            } 
        }

        /// <summary>
        /// rulesIds is passed unchanged as a single string to tSla.RemoveRule; an empty value skips
        /// the call, and the list of the same SLA is shown again in both cases.
        /// </summary>
        [HttpPost]
        [ValidateAntiForgeryToken]
        public ActionResult RemoveRules(string rulesIds, int ruleSlaId)
        {
            if (!string.IsNullOrEmpty(rulesIds))
            {
                tSla.RemoveRule(rulesIds);
            }
            return RedirectToAction("Index", "SlaAlertRules", new { slaId = ruleSlaId });
        }

        /// <summary>
        /// Opens the sender dialog prefilled with the given address; no data is loaded or saved
        /// here.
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
