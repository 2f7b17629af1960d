namespace Mimerex.Global.Connection
{
    /// <summary>
    /// One tenant of a multitenant installation, as configured in Web.config (see Multitenant).
    /// </summary>
    public class Tenant
    {
        public int Id { get; set; }

        /// <summary>
        /// The host name (DnsSafeHost) the tenant is served on.
        /// </summary>
        public string Host { get; set; }

        public string OrganizationName { get; set; }

        /// <summary>
        /// A provider tenant publishes news to the other tenants.
        /// </summary>
        public bool IsProvider { get; set; }

        public string ConnectionString { get; set; }
    }
}
