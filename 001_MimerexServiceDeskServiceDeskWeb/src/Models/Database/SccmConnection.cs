using Dapper.Contrib.Extensions;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database
{
    /// <summary>
    /// A connection to a configuration manager: an AdminService endpoint (Url, credentials, token
    /// endpoint) or a database (ConnectionString), by SccmConnectionKindId.
    /// </summary>
    [Table("dbo.SccmConnection")]
    public class SccmConnection
    {
        public virtual int id { get; set; }
        public virtual int SccmConnectionKindId { get; set; }
        public virtual string Url { get; set; }
        public virtual string Username { get; set; }
        public virtual string Password { get; set; }
        public virtual string ClientId { get; set; }
        public virtual string TokenEndpoint { get; set; }
        public virtual string ApplicationUri { get; set; }
        public virtual string ConnectionString { get; set; }
    }
}
