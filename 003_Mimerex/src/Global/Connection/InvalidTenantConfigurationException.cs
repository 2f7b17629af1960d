using System;
using System.Collections.Generic;
using System.Linq;

namespace Mimerex.Global.Connection
{
    /// <summary>
    /// Some tenants failed their start-up check; the others work.
    /// </summary>
    public class InvalidTenantConfigurationException : Exception
    {
        public InvalidTenantConfigurationException(IDictionary<int, Exception> tenantExceptions)
            : base("Invalid configuration of tenant(s) " + string.Join(", ", tenantExceptions.Keys) + ": "
                + string.Join("; ", tenantExceptions.Values.Select(e => e.Message)))
        {
            TenantExceptions = new Dictionary<int, Exception>(tenantExceptions);
        }

        /// <summary>
        /// The failure of each tenant, by tenant id.
        /// </summary>
        public Dictionary<int, Exception> TenantExceptions { get; }
    }
}
