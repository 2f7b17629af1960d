using System;
using System.Data;
using Mimerex.Context;
using Mimerex.Context.Provider;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;
using Microsoft.Data.SqlClient;
using Xunit;

namespace Mimerex.Tests.Core
{
    public class ConnectionScopeTests
    {
        /// <summary>
        /// The database the tests use: MIMEREX_TEST_CONNECTION_STRING, else the local SQL Server stand-in.
        /// </summary>
        private static string ConnectionString =>
            Environment.GetEnvironmentVariable("MIMEREX_TEST_CONNECTION_STRING")
            ?? "Server=127.0.0.1,1433;Database=mimerex;User Id=mimerex;Password=mimerex;Encrypt=False;TrustServerCertificate=True";

        [Fact]
        public void NestedScopesShareOneConnectionAndTransaction()
        {
            MimerexContext.DbContextProvider = new AsyncDbContextProvider(() => ConnectionString);
            SqlConnection connection;

            using (var outer = ConnectionScope.Get())
            {
                outer.BeginTransaction();
                using (var inner = ConnectionScope.Get())
                {
                    Assert.Same(outer.LegacyConnection, inner.LegacyConnection);
                    Assert.Same(outer.LegacyTransaction, inner.LegacyTransaction);
                }
                connection = outer.LegacyConnection;
                Assert.Equal(ConnectionState.Open, connection.State);
                outer.CommitTransaction();
                Assert.Null(outer.Transaction);
            }

            Assert.Equal(ConnectionState.Closed, connection.State);
        }
    }
}
