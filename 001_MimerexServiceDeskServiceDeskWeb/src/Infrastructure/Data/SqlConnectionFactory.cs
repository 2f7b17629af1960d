/*
 * Returns a new, unopened SqlConnection on each get. Its connection string is chosen by the host
 * name of the current request, so HttpContext.Current must be set.
 */
using System.Data;
using System.Web;
using Mimerex.Global.Connection;
using Microsoft.Data.SqlClient;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data
{
    public class SqlConnectionFactory
    {
        public static IDbConnection CurrentConnection
        {
            get
            {
                return new SqlConnection(ConnectionStringHelper.GetConnectionString(HttpContext.Current.Request.Url.DnsSafeHost));
            }
        }

    }
}
