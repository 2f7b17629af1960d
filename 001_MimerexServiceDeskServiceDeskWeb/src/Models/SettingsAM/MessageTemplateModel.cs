/*
 * Holds the subject and body of an alert message for one transfer-confirmation rule type and lists
 * the placeholder tokens, written as [$Name$], that may appear in each. Both lists are built fresh
 * on every call from EhfRuleType alone. The body list equals the subject list, except that Send,
 * Take and Revision also offer [$NotConfirmedDocuments$]. None yields an empty list, and any rule
 * type without a case throws NotSupportedException.
 */
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using Mimerex.API.Common.Model.Enums;
using System;
using System.Collections.Generic;
using System.Web;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.SettingsAM
{
    public class MessageTemplateModel
    {
        public TransferConfirmAlertRule.RuleType EhfRuleType { get; set; }

        public string Subject { get; set; }
        public string TextBody { get; set; }

        /// <summary>
        /// The default None makes both variable lists empty until a rule type is set.
        /// </summary>
        public MessageTemplateModel()
        {
            EhfRuleType = TransferConfirmAlertRule.RuleType.None;
            Subject = string.Empty;
            TextBody = string.Empty;
        }

        /// <summary>
        /// For example, Revision gives [$MyDocumentsURL$] and [$TeamAlertDays$]. Tokens are added
        /// in alphabetical order.
        /// </summary>
        public List<string> GetSubjectVariables()
        {
            var vars = new List<string>();

            switch (EhfRuleType)
            {
                // Simple and Substitute share all nine tokens, the widest set.
                case TransferConfirmAlertRule.RuleType.Simple:
                case TransferConfirmAlertRule.RuleType.Substitute:
                    vars.Add("[$Date$]");
                    vars.Add("[$FromAlertDays$]");
                    vars.Add("[$FromPersonName$]");
                    vars.Add("[$MyDocumentsURL$]");
                    vars.Add("[$TeamAlertDays$]");
                    vars.Add("[$Text$]");
                    vars.Add("[$ToAlertDays$]");
                    vars.Add("[$ToPersonName$]");
                    vars.Add("[$TransferNumber$]");
                    break;
                // Send and Take share one list. Unlike Revision, it also offers
                // [$FromPersonName$].
                case TransferConfirmAlertRule.RuleType.Send:
                case TransferConfirmAlertRule.RuleType.Take:
                    vars.Add("[$FromPersonName$]");
                    vars.Add("[$MyDocumentsURL$]");
                    vars.Add("[$TeamAlertDays$]");
                    break;
                case TransferConfirmAlertRule.RuleType.Revision:
                    vars.Add("[$MyDocumentsURL$]");
                    vars.Add("[$TeamAlertDays$]");
                    break;
                case TransferConfirmAlertRule.RuleType.None:
                    break;
                // Reached only by an enum value not named above, so adding a rule type needs a
                // case here and in GetMessageVariables.
                default:
                    throw new NotSupportedException();
            }

            return vars;
        }

        /// <summary>
        /// Mirrors GetSubjectVariables case by case, so a token added to one list for the subject
        /// must be added here as well if the body should accept it.
        /// </summary>
        public List<string> GetMessageVariables()
        {
            var vars = new List<string>();

            switch (EhfRuleType)
            {
                case TransferConfirmAlertRule.RuleType.Simple:
                case TransferConfirmAlertRule.RuleType.Substitute:
                    vars.Add("[$Date$]");
                    vars.Add("[$FromAlertDays$]");
                    vars.Add("[$FromPersonName$]");
                    vars.Add("[$MyDocumentsURL$]");
                    vars.Add("[$TeamAlertDays$]");
                    vars.Add("[$Text$]");
                    vars.Add("[$ToAlertDays$]");
                    vars.Add("[$ToPersonName$]");
                    vars.Add("[$TransferNumber$]");
                    break;
                case TransferConfirmAlertRule.RuleType.Send:
                case TransferConfirmAlertRule.RuleType.Take:
                    vars.Add("[$FromPersonName$]");
                    vars.Add("[$MyDocumentsURL$]");
                    // This token is the only difference from the subject list for Send and Take,
                    // and it is offered for the body only.
                    vars.Add("[$NotConfirmedDocuments$]");
                    vars.Add("[$TeamAlertDays$]");
                    break;
                case TransferConfirmAlertRule.RuleType.Revision:
                    vars.Add("[$MyDocumentsURL$]");
                    vars.Add("[$NotConfirmedDocuments$]");
                    vars.Add("[$TeamAlertDays$]");
                    break;
                case TransferConfirmAlertRule.RuleType.None:
                    break;
                default:
                    throw new NotSupportedException();
            }

            return vars;
        }
    }
}
