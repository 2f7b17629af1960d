using System;
using Hangfire;
using Hangfire.SqlServer;

namespace Mimerex.API.Setting.Hangfire.MimerexBackgroundJob
{
    /// <summary>
    /// Makes the Hangfire client that enqueues jobs into the job tables of the given database,
    /// where the background service picks them up.
    /// </summary>
    public static class MimerexBackgroundJobClientFactory
    {
        public static Func<IBackgroundJobClient> Invoke(string connectionString)
        {
            // The storage is made on first use and shared by every client of this database; the
            // schema belongs to the background service, so it is not created here.
            var storage = new Lazy<JobStorage>(() => new SqlServerStorage(connectionString, new SqlServerStorageOptions { PrepareSchemaIfNecessary = false }));
            return () => new BackgroundJobClient(storage.Value);
        }
    }
}
