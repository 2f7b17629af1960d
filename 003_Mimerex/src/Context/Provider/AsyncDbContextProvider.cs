using System;
using System.Threading;
using System.Web;
using Mimerex.Context.DB;

namespace Mimerex.Context.Provider
{
    /// <summary>
    /// One IDbContext per web request (kept in HttpContext.Items), or per logical call context
    /// outside a request; connections are made with the connection-string factory.
    /// </summary>
    public class AsyncDbContextProvider : IDbContextProvider
    {
        private static readonly object ItemsKey = typeof(AsyncDbContextProvider);

        private readonly Func<string> connectionStringFactory;
        private readonly AsyncLocal<IDbContext> forkedContext = new AsyncLocal<IDbContext>();
        private readonly AsyncLocal<IDbContext> callContext = new AsyncLocal<IDbContext>();

        public AsyncDbContextProvider(Func<string> connectionStringFactory)
        {
            this.connectionStringFactory = connectionStringFactory;
        }

        public IDbContext GetCurrentContext()
        {
            if (forkedContext.Value != null)
            {
                return forkedContext.Value;
            }

            HttpContext httpContext = HttpContext.Current;
            if (httpContext != null)
            {
                var context = httpContext.Items[ItemsKey] as IDbContext;
                if (context == null)
                {
                    context = new SqlDbContext(connectionStringFactory);
                    httpContext.Items[ItemsKey] = context;
                }
                return context;
            }

            if (callContext.Value == null)
            {
                callContext.Value = new SqlDbContext(connectionStringFactory);
            }
            return callContext.Value;
        }

        public void StartNewContextAfterFork()
        {
            forkedContext.Value = new SqlDbContext(connectionStringFactory);
        }
    }
}
