/*
 * Hands out a Compiler kept in the application cache under one fixed key, creating a new one only
 * when the cache holds none.
 */
using Mimerex.Apps;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Settings;
using Mimerex.API.Utils;
using System.Web;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Service.Common.Implementation
{
    public class CompilerProvider : ICompilerProvider
    {
        public ICompiler GetCompiler()
        {
            // Passed as the cache lifetime: 24 * 60 = 1440 minutes, one day.
            const int cacheMinutes = 24 * 60;
            return CacheUtil.GetOrCreateCachedItem("WA_AppCompiler", () => new Compiler(), cacheMinutes);
        }
    }
}
