using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;

namespace Mimerex.Global.Connection
{
    /// <summary>
    /// Multitenancy is on when appSettings "Multitenant" is "true". Each tenant is a connection
    /// string named "Tenant.&lt;id&gt;" with appSettings "Tenant.&lt;id&gt;.Host" (the host it is served
    /// on), "Tenant.&lt;id&gt;.Organization" and "Tenant.&lt;id&gt;.Provider" ("true" for a provider).
    /// </summary>
    public static class Multitenant
    {
        private const string TenantPrefix = "Tenant.";

        private static readonly Lazy<List<Tenant>> tenants = new Lazy<List<Tenant>>(LoadTenants);

        public static bool IsEnabled => IsTrue(ConfigurationManager.AppSettings["Multitenant"]);

        public static IEnumerable<Tenant> AllTenants => tenants.Value;

        public static IEnumerable<Tenant> AllProviders => tenants.Value.Where(t => t.IsProvider);

        /// <summary>
        /// The tenant served on the host; throws when no tenant is configured for it.
        /// </summary>
        public static Tenant GetCurrentTenant(string host)
        {
            var tenant = tenants.Value.FirstOrDefault(t => string.Equals(t.Host, host, StringComparison.OrdinalIgnoreCase));
            if (tenant == null)
            {
                throw new ConfigurationErrorsException(string.Format("No tenant is configured for host '{0}'.", host));
            }
            return tenant;
        }

        public static bool CurrentIsProvider(string host)
        {
            return IsEnabled && GetCurrentTenant(host).IsProvider;
        }

        /// <summary>
        /// Null when multitenancy is off.
        /// </summary>
        public static string GetCurrentOrganizationName(string host)
        {
            return IsEnabled ? GetCurrentTenant(host).OrganizationName : null;
        }

        /// <summary>
        /// The connection string of the tenant with the id; null for an unknown id unless
        /// throwIfMissing is set.
        /// </summary>
        public static string GetConnectionStringForTenantId(int tenantId, bool throwIfMissing)
        {
            var tenant = tenants.Value.FirstOrDefault(t => t.Id == tenantId);
            if (tenant == null && throwIfMissing)
            {
                throw new ConfigurationErrorsException(string.Format("No tenant with id {0} is configured.", tenantId));
            }
            return tenant?.ConnectionString;
        }

        private static List<Tenant> LoadTenants()
        {
            var list = new List<Tenant>();
            foreach (ConnectionStringSettings setting in ConfigurationManager.ConnectionStrings)
            {
                int id;
                if (!setting.Name.StartsWith(TenantPrefix, StringComparison.Ordinal)
                    || !int.TryParse(setting.Name.Substring(TenantPrefix.Length), out id))
                {
                    continue;
                }
                list.Add(new Tenant
                {
                    Id = id,
                    Host = ConfigurationManager.AppSettings[setting.Name + ".Host"],
                    OrganizationName = ConfigurationManager.AppSettings[setting.Name + ".Organization"],
                    IsProvider = IsTrue(ConfigurationManager.AppSettings[setting.Name + ".Provider"]),
                    ConnectionString = setting.ConnectionString
                });
            }
            return list;
        }

        private static bool IsTrue(string value)
        {
            return string.Equals(value, "true", StringComparison.OrdinalIgnoreCase);
        }
    }
}
