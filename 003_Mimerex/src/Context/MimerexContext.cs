using Mimerex.Context.DB;

namespace Mimerex.Context
{
    public static class MimerexContext
    {
        /// <summary>
        /// Set once at application start (DatabaseConfig.Prepare).
        /// </summary>
        public static IDbContextProvider DbContextProvider { get; set; }

        /// <summary>
        /// A scope of the current context; dispose it when done.
        /// </summary>
        public static IConnectionScope GetConnectionScope()
        {
            return DbContextProvider.GetCurrentContext().GetScope();
        }
    }
}
