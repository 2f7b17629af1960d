using System;
using System.Collections.Generic;
using Microsoft.Data.SqlClient;
using Mimerex.Global.Connection;

namespace Mimerex.Global
{
    public static class Db
    {
        /// <summary>
        /// Throws with GarteMex's message when the database is not the version the program
        /// requires. GarteMex reads tDb without a transaction, so call it outside one.
        /// </summary>
        public static void CheckDbVersion(SqlConnection con, SqlTransaction trans)
        {
            string errMsg;
            if (!GarteMex.CheckDbVersion(con, out errMsg))
            {
                throw new Exception(errMsg);
            }
        }

        /// <summary>
        /// Checks every tenant's database; the tenants that fail are reported together in an
        /// InvalidTenantConfigurationException.
        /// </summary>
        public static void CheckDbVersionMultitenant()
        {
            var failures = new Dictionary<int, Exception>();
            foreach (var tenant in Multitenant.AllTenants)
            {
                try
                {
                    using (var con = new SqlConnection(tenant.ConnectionString))
                    {
                        con.Open();
                        CheckDbVersion(con, null);
                    }
                }
                catch (Exception e)
                {
                    failures[tenant.Id] = e;
                }
            }
            if (failures.Count > 0)
            {
                throw new InvalidTenantConfigurationException(failures);
            }
        }

        /// <summary>
        /// The WebAppUrl property of the database (null when not set).
        /// </summary>
        public static string GetWebAppUrl(SqlConnection con, SqlTransaction trans)
        {
            using (var cmd = new SqlCommand("SELECT sPropertyValue FROM tProperty WHERE sProperty = @name", con, trans))
            {
                cmd.Parameters.AddWithValue("@name", "WebAppUrl");
                return cmd.ExecuteScalar() as string;
            }
        }
    }
}
