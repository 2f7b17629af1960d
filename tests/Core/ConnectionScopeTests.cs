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
        [Fact]
        public void NestedScopesShareOneConnectionAndTransaction()
        {
            TestDb.UseContext();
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
