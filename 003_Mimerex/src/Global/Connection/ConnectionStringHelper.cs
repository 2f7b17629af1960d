using System.Configuration;
using System.Web;
using Microsoft.Data.SqlClient;

namespace Mimerex.Global.Connection
{
    /// <summary>
    /// Connection strings from Web.config: the one named "Mimerex", or the current tenant's when
    /// multitenancy is on.
    /// </summary>
    public static class ConnectionStringHelper
    {
        public const string ConnectionStringName = "Mimerex";

        /// <summary>
        /// The connection string for the request host (the host matters only with multitenancy).
        /// </summary>
        public static string GetConnectionString(string host)
        {
            if (Multitenant.IsEnabled)
            {
                return Multitenant.GetCurrentTenant(host).ConnectionString;
            }

            var setting = ConfigurationManager.ConnectionStrings[ConnectionStringName];
            if (setting == null)
            {
                throw new ConfigurationErrorsException("The configuration has no connection string named '" + ConnectionStringName + "'.");
            }
            return setting.ConnectionString;
        }

        /// <summary>
        /// The connection string of the current request.
        /// </summary>
        public static string ConnectionString => GetConnectionString(HttpContext.Current?.Request.Url.DnsSafeHost);

        public static string GetDatabaseName(string connectionString)
        {
            return new SqlConnectionStringBuilder(connectionString).InitialCatalog;
        }
    }
}
