using System;
using System.Security.Cryptography;
using System.Text;
using Mimerex.Context;

namespace Mimerex.API.Common
{
    /// <summary>
    /// The database the library works with.
    /// </summary>
    public static class Database
    {
        /// <summary>
        /// Identifies the database (its server and name) to the desktop applications that a link
        /// opens, without naming it: the SHA-1 of "server/database" in lower case, as hex.
        /// </summary>
        public static string GetHash()
        {
            string identity;
            using (var scope = MimerexContext.GetConnectionScope())
            {
                identity = (scope.LegacyConnection.DataSource + "/" + scope.LegacyConnection.Database).ToLowerInvariant();
            }
            using (var sha1 = SHA1.Create())
            {
                return BitConverter.ToString(sha1.ComputeHash(Encoding.UTF8.GetBytes(identity))).Replace("-", "");
            }
        }
    }
}
