/*
 * Loads and stores the settings for electronic handover alerts: a rule per role, the e-mail
 * templates linked to those rules, the shared send time and repeat config, and the instructions
 * text. Get gathers rule rows, rule-linked templates and the config into one model. Save writes
 * them back inside a transaction and rolls back and rethrows on any failure. Templates are
 * rewritten only when their Changed flag is set, and each rewrite first flags the translations of
 * any subject or body whose text actually changes.
 */
using Mimerex.API.Common;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;
using Dapper;
using System;
using System.ComponentModel.DataAnnotations;
using static Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database.TransferConfirmAlertRule;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.SettingsAM
{
    public class ElectronicHandoverFormsModel
    {
        public String Instructions { get; set; }

        public String InitialMessageTemplateSubject { get; set; }
        public String InitialMessageTemplateText { get; set; }
        /// <summary>
        /// While this is false, Save leaves the stored template and its translations' flags
        /// untouched, whatever the subject and text properties hold.
        /// </summary>
        public bool InitialMessageChanged { get; set; }

        public bool AlertRecipient { get; set; }
        [Display(Name = "IfRecipientDoesNotSignDocumentToDays", ResourceType = typeof(Localization))]
        public int? AlertRecipientAfterDays { get; set; }
        public String RecipientMessageTemplateSubject { get; set; }
        public String RecipientMessageTemplateText { get; set; }
        public bool RecipientMessageChanged { get; set; }

        public bool AlertTransferringPerson { get; set; }
        [Display(Name = "IfRecipientDoesNotSignDocumentToDays", ResourceType = typeof(Localization))]
        public int? AlertTransferringPersonAfterDays { get; set; }
        public String TransferringPersonMessageTemplateSubject { get; set; }
        public String TransferringPersonMessageTemplateText { get; set; }
        public bool TransferringPersonMessageChanged { get; set; }

        public bool AlertManager { get; set; }
        [Display(Name = "IfRecipientDoesNotSignDocumentToDays", ResourceType = typeof(Localization))]
        public int? AlertManagerAfterDays { get; set; }
        public String ManagerMessageTemplateSubject { get; set; }
        public String ManagerMessageTemplateText { get; set; }
        public bool ManagerMessageChanged { get; set; }

        public bool AlertTeam { get; set; }
        [Display(Name = "IfRecipientDoesNotSignDocumentToDays", ResourceType = typeof(Localization))]
        public int? AlertTeamAfterDays { get; set; }
        /// <summary>
        /// The role id is passed only to the Team rule update and is read back only from the Team
        /// rule.
        /// </summary>
        public int? AlertTeamRoleId { get; set; }
        public bool AlertTeamAutomaticallyRepeat { get; set; }
        /// <summary>
        /// Kept only while AlertTeamAutomaticallyRepeat is true; otherwise Save stores null, which
        /// Get reads back as repeat off with 0 days.
        /// </summary>
        public int? AlertTeamAutomaticallyRepeatAfterDays { get; set; }
        public String TeamMessageTemplateSubject { get; set; }
        public String TeamMessageTemplateText { get; set; }
        public bool TeamMessageChanged { get; set; }

        [Display(Name = "AlertSendingTime", ResourceType = typeof(Localization))]
        public String AlertSendingTime { get; set; }
        public bool RequireUserAuthentication { get; set; }

        public ElectronicHandoverFormsModel()
        {
            InitialMessageChanged = false;
            RecipientMessageChanged = false;
            TransferringPersonMessageChanged = false;
            TeamMessageChanged = false;
        }

        public void Save()
        {
            using (var scope = ConnectionScope.Get())
            {
                // Opened before any write. The commit is reached only after every step below
                // returns, and any exception rolls back and rethrows.
                scope.BeginTransaction();
                try
                {
                    DbProperty.AM_MyDocumentsWorkflowText = Instructions;

                    // A null day count becomes 0, so an alert with an empty day field still passes
                    // an int; the Active flag is passed separately.
                    TransferConfirmAlertRule.UpdateRule(RuleType.Recipient, AlertRecipient, AlertRecipientAfterDays ?? 0);
                    TransferConfirmAlertRule.UpdateRule(RuleType.TransferringPerson, AlertTransferringPerson, AlertTransferringPersonAfterDays ?? 0);
                    TransferConfirmAlertRule.UpdateRule(RuleType.Manager, AlertManager, AlertManagerAfterDays ?? 0);
                    TransferConfirmAlertRule.UpdateRule(RuleType.Team, AlertTeam, AlertTeamAfterDays ?? 0, AlertTeamRoleId);

                    // Each template is rewritten only if its flag is set; an unflagged template
                    // keeps its stored text even when the submitted subject and text differ.
                    if (InitialMessageChanged)
                        updateEmailTemplate(RuleType.InitialMessage, InitialMessageTemplateSubject, InitialMessageTemplateText);
                    if (RecipientMessageChanged)
                        updateEmailTemplate(RuleType.Recipient, RecipientMessageTemplateSubject, RecipientMessageTemplateText);
                    if (TransferringPersonMessageChanged)
                        updateEmailTemplate(RuleType.TransferringPerson, TransferringPersonMessageTemplateSubject, TransferringPersonMessageTemplateText);
                    if (ManagerMessageChanged)
                        updateEmailTemplate(RuleType.Manager, ManagerMessageTemplateSubject, ManagerMessageTemplateText);
                    if (TeamMessageChanged)
                        updateEmailTemplate(RuleType.Team, TeamMessageTemplateSubject, TeamMessageTemplateText);

                    // This UPDATE has no WHERE, so it sets every row of
                    // TransferConfirmAlertConfig. The repeat value is null whenever automatic
                    // repeat is off; for example, repeat off with 5 days stores null, not 5.
                    scope.Connection.Execute(@"
                        UPDATE TransferConfirmAlertConfig
                            SET SendTimeHour = @time,
                            RepeatTeamAlertAfterDays = @repeat,
                            RequireUserAuthentication = @RequireUserAuthentication", new { time = AlertSendingTime.GetUtcSendingTimeDouble(), repeat = AlertTeamAutomaticallyRepeat ? AlertTeamAutomaticallyRepeatAfterDays : null, RequireUserAuthentication = RequireUserAuthentication }, scope.Transaction);

                    scope.CommitTransaction();
                }
                catch (Exception)
                {
                    // Undoes this scope's transaction, then rethrows the original exception so the
                    // caller still sees the failure.
                    scope.RollbackTransaction();
                    throw;
                }
            }
        }

        /// <summary>
        /// Starts from a new instance, so any rule or template that is not found keeps its default
        /// value. Alerts are then filled from rule rows, texts from rule-linked templates, and the
        /// rest from config and properties.
        /// </summary>
        public static ElectronicHandoverFormsModel Get()
        {
            ElectronicHandoverFormsModel ret = new ElectronicHandoverFormsModel();
            foreach (TransferConfirmAlertRule r in TransferConfirmAlertRule.GetAllRules())
                switch (r.id)
                {
                    case (int)RuleType.Recipient:
                        ret.AlertRecipient = r.Active;
                        ret.AlertRecipientAfterDays = r.AlertAfterDays;
                        break;
                    case (int)RuleType.TransferringPerson:
                        ret.AlertTransferringPerson = r.Active;
                        ret.AlertTransferringPersonAfterDays = r.AlertAfterDays;
                        break;
                    case (int)RuleType.Manager:
                        ret.AlertManager = r.Active;
                        ret.AlertManagerAfterDays = r.AlertAfterDays;
                        break;
                    case (int)RuleType.Team:
                        ret.AlertTeam = r.Active;
                        ret.AlertTeamAfterDays = r.AlertAfterDays;
                        ret.AlertTeamRoleId = r.AlertRoleId;
                        break;
                    // The initial message has no alert settings here, and unknown ids are ignored;
                    // its text is filled only from its template below.
                    case (int)RuleType.InitialMessage:
                    default:
                        break;
                };

            using (var scope = ConnectionScope.Get())
            {
                // Only templates linked to a rule are read, and each fills the subject and text
                // for its rule. A later row for the same rule overwrites an earlier one.
                foreach (tEmailTemplate e in scope.Connection.Query<tEmailTemplate>(@"SELECT * FROM tEmailTemplate WHERE TransferConfirmAlertRuleId IS NOT NULL", transaction: scope.Transaction))
                    if (e.TransferConfirmAlertRuleId != null)
                        switch (e.TransferConfirmAlertRuleId)
                        {
                            case (int)RuleType.InitialMessage:
                                ret.InitialMessageTemplateSubject = e.mSubject;
                                ret.InitialMessageTemplateText = e.mTextBody;
                                break;
                            case (int)RuleType.Recipient:
                                ret.RecipientMessageTemplateSubject = e.mSubject;
                                ret.RecipientMessageTemplateText = e.mTextBody;
                                break;
                            case (int)RuleType.TransferringPerson:
                                ret.TransferringPersonMessageTemplateSubject = e.mSubject;
                                ret.TransferringPersonMessageTemplateText = e.mTextBody;
                                break;
                            case (int)RuleType.Manager:
                                ret.ManagerMessageTemplateSubject = e.mSubject;
                                ret.ManagerMessageTemplateText = e.mTextBody;
                                break;
                            case (int)RuleType.Team:
                                ret.TeamMessageTemplateSubject = e.mSubject;
                                ret.TeamMessageTemplateText = e.mTextBody;
                                break;
                        }

                TransferConfirmAlertConfig c = TransferConfirmAlertConfig.Get();
                ret.AlertSendingTime = c.SendTimeHour.GetLocalSendingTimeString();
                // A null repeat value maps to 0 days with repeat off, so null gives (false, 0) and
                // 3 gives (true, 3). This matches what Save writes.
                ret.AlertTeamAutomaticallyRepeatAfterDays = c.RepeatTeamAlertAfterDays ?? 0;
                ret.RequireUserAuthentication = c.RequireUserAuthentication;
                ret.AlertTeamAutomaticallyRepeat = c.RepeatTeamAlertAfterDays != null;
                ret.Instructions = DbProperty.AM_MyDocumentsWorkflowText;
            }

            return ret;
        }

        /// <summary>
        /// Marks translations stale only for the parts whose text really changes, then overwrites
        /// the template. It runs in its own scope and transaction, which it commits or rolls back
        /// itself.
        /// </summary>
        private void updateEmailTemplate(RuleType rule, String subject, String message)
        {
            using (var scope = ConnectionScope.Get())
            {
                scope.BeginTransaction();
                try
                {
                    // Must run before the final UPDATE, because the != comparison reads the old
                    // subject; after the overwrite no row would differ and no translation would be
                    // flagged. The subquery is scalar, so it expects at most one template per
                    // rule. With no template, or an unchanged subject, it yields NULL and no
                    // translation row matches.
                    scope.Connection.Execute(@"
                        UPDATE tLocalization SET NeedsUpdate = 1 WHERE (sTable = 'tEmailTemplate' AND sAttribute = 'mSubject' AND iRecordId =
                            (SELECT id FROM tEmailTemplate WHERE TransferConfirmAlertRuleId=@ruleId AND mSubject != @subject));",
                                            new { ruleId = (int)rule, subject = subject }, scope.Transaction);

                    // Same check for the body, so a new subject with unchanged text flags only the
                    // mSubject translations.
                    scope.Connection.Execute(@"
                        UPDATE tLocalization SET NeedsUpdate = 1 WHERE (sTable = 'tEmailTemplate' AND sAttribute = 'mTextBody' AND iRecordId =
                            (SELECT id FROM tEmailTemplate WHERE TransferConfirmAlertRuleId=@ruleId AND mTextBody != @message));",
                                            new { ruleId = (int)rule, message = message }, scope.Transaction);

                    // Overwrites both parts of every template linked to the rule, including a part
                    // whose text did not change.
                    scope.Connection.Execute(@"
                        UPDATE tEmailTemplate
                        SET mSubject = @subject,
                        mTextBody = @message
                        WHERE TransferConfirmAlertRuleId = @ruleId",
                        new { ruleId = (int)rule, subject = subject, message = message }, scope.Transaction);

                    scope.CommitTransaction();
                }
                catch (Exception)
                {
                    scope.RollbackTransaction();
                    throw;
                }
            }
        }
    }
}
