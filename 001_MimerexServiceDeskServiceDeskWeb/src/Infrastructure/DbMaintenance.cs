/*
 * Each static method forwards, with nothing added, to a method of the common API's DbMaintenance
 * class, written fully qualified because this class shares its name.
 */
using Mimerex.API.Common;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure
{
    public class DbMaintenance
    {
        public static void UpdateReportViews()
        {
            Mimerex.API.Common.DbMaintenance.UpdateQueryViews();
        }

        public static void PlanDbOptimization()
        {
            Mimerex.API.Common.DbMaintenance.Run();
        }

        public static void RepairDatabase()
        {
            Mimerex.API.Common.DbMaintenance.Repair();
        }
    }
}
