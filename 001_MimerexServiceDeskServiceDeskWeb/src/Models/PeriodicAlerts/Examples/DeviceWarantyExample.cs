/*
 * A predefined periodic alert whose name, description and SQL query come from localized resource
 * strings at construction, with period id 3.
 */
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.PeriodicAlerts.Examples
{
    public class DeviceWarantyExample : PeriodicAlert
    {
        public DeviceWarantyExample()
        {
            Name = Localization.DevicesWarrantyAlertName;
            Description = Localization.DevicesWarrantyAlertDescription;
            SqlQuery = Localization.DevicesWarrantyAlertSqlScript;
            PeriodicAlertPeriodId = 3;
        }
    }
}
