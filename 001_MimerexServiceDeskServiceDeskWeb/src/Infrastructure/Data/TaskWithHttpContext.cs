/*
 * Runs an action on the thread pool with HttpContext.Current set to the caller's context, so that
 * request-bound code still finds it there.
 */
using System;
using System.Threading.Tasks;
using System.Web;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data
{
    public class TaskWithHttpContext
    {
        public static Task Run(Action action)
        {
            HttpContext context = HttpContext.Current;
            return Task.Run(() => {
                HttpContext.Current = context;
                action();
            });
        }
    }
}
