using System;
using Mimerex.Context;
using Mimerex.Context.Provider;
using Xunit;

// The tests share the program's static state (the connection provider, caches, the database rows they touch).
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Mimerex.Tests
{
    /// <summary>The database the tests use: MIMEREX_TEST_CONNECTION_STRING, else the local SQL Server stand-in.</summary>
    public static class TestDb
    {
        public static string ConnectionString =>
            Environment.GetEnvironmentVariable("MIMEREX_TEST_CONNECTION_STRING")
            ?? "Server=127.0.0.1,1433;Database=mimerex;User Id=mimerex;Password=mimerex;Encrypt=False";

        /// <summary>Points the program's connection scopes (Mimerex.Context) at the test database.</summary>
        public static void UseContext()
        {
            MimerexContext.DbContextProvider = new AsyncDbContextProvider(() => ConnectionString);
        }
    }
}
