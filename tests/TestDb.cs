using System;
using Mimerex.Context;
using Mimerex.Context.Provider;

namespace Mimerex.Tests
{
    /// <summary>The database the tests use: MIMEREX_TEST_CONNECTION_STRING, else the local SQL Server stand-in.</summary>
    public static class TestDb
    {
        public static string ConnectionString =>
            Environment.GetEnvironmentVariable("MIMEREX_TEST_CONNECTION_STRING")
            ?? "Server=127.0.0.1,1433;Database=mimerex;User Id=mimerex;Password=mimerex;Encrypt=False";

        /// <summary>
        /// One provider for every test: test classes run in parallel, and a provider replaced
        /// while another test holds a scope would give that test a second connection.
        /// </summary>
        private static readonly Lazy<AsyncDbContextProvider> Provider =
            new Lazy<AsyncDbContextProvider>(() => new AsyncDbContextProvider(() => ConnectionString));

        /// <summary>Points the program's connection scopes (Mimerex.Context) at the test database.</summary>
        public static void UseContext()
        {
            MimerexContext.DbContextProvider = Provider.Value;
        }
    }
}
