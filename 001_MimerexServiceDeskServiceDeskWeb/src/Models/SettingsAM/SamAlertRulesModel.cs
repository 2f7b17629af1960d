/*
 * Loads, validates and saves the settings for three numbered SAM alert rules, their email
 * templates and the alert configuration row. Get reads everything in one connection scope and keys
 * rules, templates and role toggles by the strings "1" to "3". Validate checks the values and
 * normalises a bare send hour. Save turns disabled options into nulls and writes rules, templates
 * and config in one transaction, rolling back on any error. ShowWarningForNoSenderOrSmtp reports
 * whether the first rule is active while the sender or SMTP address is empty.
 */
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;
using Dapper;
using Dapper.Contrib.Extensions;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.Mvc;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.SettingsAM
{
    public class SamAlertRulesModel
    {
        /// <summary>
        /// Validate and Save index the keys "1", "2" and "3" directly, so all three must be
        /// present.
        /// </summary>
        public Dictionary<string, Database.SamAlertRule> Rules { get; set; }
        public Dictionary<string, Database.tEmailTemplate> Notifications { get; set; }
        public Database.SamAlertConfig Config { get; set; }
        public string SendTimeHourString { get; set; }
        public Dictionary<string, bool> AlertRoleEnabled { get; set; }
        /// <summary>
        /// Get sets these two flags from whether the matching config value is positive, and Save
        /// stores NULL for that value when its flag is off.
        /// </summary>
        public bool RepeatLastAlertAfterDaysEnabled { get; set; }
        public bool MaxDetectAgeDaysEnabled { get; set; }

        public SamAlertRulesModel()
        {
            Rules = new Dictionary<string, Database.SamAlertRule>();
            Notifications = new Dictionary<string, Database.tEmailTemplate>();
            AlertRoleEnabled = new Dictionary<string, bool>();
        }

        public static SamAlertRulesModel Get()
        {
            var result = new SamAlertRulesModel();
            using (ScopeInfo scope = ConnectionScope.Get())
            {
                var rules = scope.Connection.Query<Database.SamAlertRule>("select * from SamAlertRule",
                    transaction: scope.Transaction);
                var notifications = scope.Connection.Query<Database.tEmailTemplate>("select * from tEmailTemplate where SamAlertRuleId is not null",
                    transaction: scope.Transaction);
                // Each rule id 1 to 3 must exist exactly once. SingleOrDefault throws on a
                // duplicate, and the AlertRoleEnabled line dereferences the rule it finds.
                for (int i = 1; i <= 3; i++)
                {
                    result.Rules.Add(i.ToString(), rules.Where(x => x.id == i).SingleOrDefault());
                    result.Notifications.Add(i.ToString(), notifications.Where(x => x.SamAlertRuleId == i).SingleOrDefault());
                    result.AlertRoleEnabled.Add(i.ToString(), rules.Where(x => x.id == i).SingleOrDefault().AlertRoleId > 0);
                }
                // The table must hold one row, because Config is dereferenced straight after.
                result.Config = scope.Connection.Query<Database.SamAlertConfig>("select * from SamAlertConfig",
                    transaction: scope.Transaction).SingleOrDefault();
                // Save converts this editable string back with GetUtcSendingTimeDouble.
                result.SendTimeHourString = result.Config.SendTimeHour.GetLocalSendingTimeString();

                result.RepeatLastAlertAfterDaysEnabled = result.Config.RepeatLastAlertAfterDays > 0;
                result.MaxDetectAgeDaysEnabled = result.Config.MaxDetectAgeDays > 0;
            }
            return result;
        }

        public void Validate(ModelStateDictionary state)
        {
            state["Config.CheckingDetectPeriod"].Errors.Clear(); //??? to avoid two validation errors wohen value is string in FromatException

            // Rule 1 gates the later checks: rule 2's days are checked only when rules 1 and 2 are
            // active, and rule 3's only when all three are.
            if (Rules["1"].Active && Config.CheckingDetectPeriod <= 0)
                state.AddModelError("Config.CheckingDetectPeriod", Localization.EnterPositiveNumericValue);

            // For a null AlertAfterDays, the comparison null <= 0 is false, so the explicit null
            // test is what catches an empty field.
            if (Rules["1"].Active == true &&
                Rules["2"].Active == true && (Rules["2"].AlertAfterDays <= 0 || Rules["2"].AlertAfterDays == null))
                state.AddModelError("Rules[2].AlertAfterDays", Localization.EnterPositiveNumericValue);

            if (Rules["1"].Active == true &&
                Rules["2"].Active == true &&
                Rules["3"].Active == true && (Rules["3"].AlertAfterDays <= 0 || Rules["3"].AlertAfterDays == null))
                state.AddModelError("Rules[3].AlertAfterDays", Localization.EnterPositiveNumericValue);

            int intSendTimeHour;
            // A bare non-negative hour is normalised before parsing. "7" becomes "7:00", which
            // DateTime.TryParse accepts, while "25" becomes "25:00" and is rejected. Text such as
            // "7:30" is not an int and goes straight to the parse.
            if (int.TryParse(SendTimeHourString, out intSendTimeHour) && intSendTimeHour >= 0)
                SendTimeHourString = intSendTimeHour.ToString() + ":00";

            DateTime parsedDateTime;
            if (!DateTime.TryParse(SendTimeHourString, out parsedDateTime))
                state.AddModelError("SendTimeHourString", Localization.EnterValidTime);

            // The values are nullable, and !(x > 0) is also true for null, so an enabled option
            // left empty gets the error.
            if (RepeatLastAlertAfterDaysEnabled && !(Config.RepeatLastAlertAfterDays > 0))
                state.AddModelError("Config.RepeatLastAlertAfterDays", Localization.EnterPositiveNumericValue); 

            if (MaxDetectAgeDaysEnabled && !(Config.MaxDetectAgeDays > 0))
                state.AddModelError("Config.MaxDetectAgeDays", Localization.EnterPositiveNumericValue);
        }

        public void Save()
        {
            // When Validate has run first, a bare hour has already become "H:00" before this
            // conversion.
            Config.SendTimeHour = SendTimeHourString.GetUtcSendingTimeDouble();

            if (!RepeatLastAlertAfterDaysEnabled)
                Config.RepeatLastAlertAfterDays = null;

            if (!MaxDetectAgeDaysEnabled)
                Config.MaxDetectAgeDays = null;

            using (ScopeInfo scope = ConnectionScope.Get())
            {
                scope.BeginTransaction();

                try
                {
                    for (int i = 1; i <= 3; i++)
                    {
                        // A role toggle that is off, or a non-positive role id, is stored as NULL
                        // instead of the id.
                        if (AlertRoleEnabled[i.ToString()] == false || (Rules[i.ToString()].AlertRoleId <= 0))
                            Rules[i.ToString()].AlertRoleId = null;

                        scope.Connection.Update(Rules[i.ToString()], scope.Transaction);

                        // Only the template's subject and text body are written, matched on
                        // SamAlertRuleId rather than on the template's own id.
                        scope.Connection.Execute(
                        $@"
                            update tEmailTemplate
                            set mSubject = @Subject,
                            mTextBody = @Message
                            where SamAlertRuleId = @ruleId;",
                         new
                         {
                             ruleId = i,
                             Subject = Notifications[i.ToString()].mSubject,
                             Message = Notifications[i.ToString()].mTextBody
                         }, scope.Transaction);
                    }

                    // This UPDATE has no WHERE clause, so it writes every SamAlertConfig row, and
                    // Get expects there to be exactly one.
                    scope.Connection.Execute(
                        $@"
                        update SamAlertConfig
                        set CheckingDetectPeriod = @CheckingDetectPeriod,
                        SendTimeHour = @SendTimeHour,
                        RepeatLastAlertAfterDays = @RepeatLastAlertAfterDays,
                        MaxDetectAgeDays = @MaxDetectAgeDays;",
                        new
                        {
                            CheckingDetectPeriod = Config.CheckingDetectPeriod,
                            SendTimeHour = Config.SendTimeHour,
                            RepeatLastAlertAfterDays = Config.RepeatLastAlertAfterDays,
                            MaxDetectAgeDays = Config.MaxDetectAgeDays
                        }, scope.Transaction);

                    scope.CommitTransaction();
                }
                catch (Exception)
                {
                    // A failure in any rule, template or config write undoes all earlier writes of
                    // this call before the exception is rethrown.
                    scope.RollbackTransaction();
                    throw;
                }
            }
        }

        public bool ShowWarningForNoSenderOrSmtp()
        {
            // Uses the first Rules entry rather than the "1" key, and returns no warning when that
            // rule is inactive.
            if (!Rules.Values.ElementAt(0).Active) //SAMAlertTypes.PasswordWillExpire
                return false;

            using (ScopeInfo scope = ConnectionScope.Get())
            {
                string senderAddress = Mimerex.API.Common.DbProperty.MimerexStandardSenderAddress;
                // If tSmtp has no row, the result is null and the warning shows; if it has more
                // than one row, SingleOrDefault throws.
                string smtpAddress = scope.Connection.Query<string>("select sSmtpAddress from tSmtp",
                    transaction: scope.Transaction).SingleOrDefault();
                return string.IsNullOrEmpty(senderAddress) || string.IsNullOrEmpty(smtpAddress);
            }
        }
    }
}
