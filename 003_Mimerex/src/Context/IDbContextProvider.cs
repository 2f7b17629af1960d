using Mimerex.Context.DB;

namespace Mimerex.Context
{
    public interface IDbContextProvider
    {
        /// <summary>
        /// The context of the current request or logical call, made on first use.
        /// </summary>
        IDbContext GetCurrentContext();

        /// <summary>
        /// Gives the current logical call (a thread or task forked from a request) a context of its
        /// own, so it no longer shares the request's connection.
        /// </summary>
        void StartNewContextAfterFork();
    }
}
