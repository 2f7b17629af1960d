using System;

namespace Mimerex.API.Context
{
    /// <summary>
    /// Gives the factory of the Hangfire client that background jobs of the library are enqueued with.
    /// </summary>
    public interface IBackgroundJobClientProvider
    {
        Func<Hangfire.IBackgroundJobClient> GetProvider();
    }
}
