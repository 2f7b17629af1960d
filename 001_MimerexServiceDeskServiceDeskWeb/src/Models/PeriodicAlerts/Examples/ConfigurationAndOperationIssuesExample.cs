/*
 * A predefined periodic alert whose name, description and SQL query are all read from localized
 * resource strings when constructed. It is assigned period id 1, and PeriodicAlert holds the rest.
 */
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;
using Dapper;
using System.Data.SqlClient;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.PeriodicAlerts.Examples
{
    public class ConfigurationAndOperationIssuesExample : PeriodicAlert
    {
        public ConfigurationAndOperationIssuesExample()
        {
            Name = Localization.ConfigurationAndOperationIssuesName;
            Description = Localization.ConfigurationAndOperationIssuesDescription;
            SqlQuery = Localization.ConfigurationAndOperationIssuesSqlScript;
            PeriodicAlertPeriodId = 1;
        }
    }
}
