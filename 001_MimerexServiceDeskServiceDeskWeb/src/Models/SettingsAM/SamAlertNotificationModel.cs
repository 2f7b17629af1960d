/*
 * Holds the subject and body of a SAM alert notification for one rule, identified by RuleId. The
 * constructor starts with RuleId 0 and empty text. GetMessageVariables returns the same nine
 * placeholder tokens whatever the rule, in a new list on each call.
 */
using Dapper;
using Dapper.Contrib.Extensions;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.KnowledgeBase;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Web;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.SettingsAM
{
    public class SamAlertNotificationModel
    {

        public int RuleId { get; set; }
        public string Subject { get; set; }
        public string TextBody { get; set; }

        public SamAlertNotificationModel()
        {
            RuleId = 0;
            Subject = string.Empty;
            TextBody = string.Empty;
        }

        /// <summary>
        /// RuleId and the text fields are not read here, so every rule offers the same tokens in
        /// the same order.
        /// </summary>
        public List<String> GetMessageVariables()
        {
            var vars = new List<string>();

            vars.Add("[$Alert1SentDate$]");
            vars.Add("[$Alert2SentDate$]");
            vars.Add("[$Alert3SentDate$]");
            vars.Add("[$AlertNo$]");
            vars.Add("[$ComputerProductTable$]");
            vars.Add("[$ComputerSwManager$]");
            vars.Add("[$ComputerSwManagersManager$]");
            vars.Add("[$DetectPeriod$]");
            vars.Add("[$MyAssetURL$]");

            return vars;
        }
    }
}
