using Dapper;
using Mimerex.Context;

namespace Mimerex.Apps
{
    /// <summary>
    /// Custom applications as a whole.
    /// </summary>
    public static class Apps
    {
        /// <summary>
        /// True when at least one custom application is deployed and enabled.
        /// </summary>
        public static bool AreAppsEnabled
        {
            get
            {
                using (var scope = MimerexContext.DbContextProvider.GetCurrentContext().GetScope())
                {
                    return scope.Connection.ExecuteScalar<int>("select count(*) from Apps.App where IsEnabled = 1", transaction: scope.Transaction) > 0;
                }
            }
        }
    }
}
