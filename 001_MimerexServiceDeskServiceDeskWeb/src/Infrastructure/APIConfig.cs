/*
 * Wires the Mimerex.API library into the web app. ConfigureMimerexAPI installs a provider that
 * answers the library's questions about the current request, a per-domain background job client
 * provider, a new Windsor container filled from this assembly's installers and, in multitenant
 * mode only, a per-domain cache, then calls LibraryLifecycle.Init last. Most provider answers come
 * from HttpContext.Current and are keyed by the request's host name, which is how one process
 * tells tenants apart. ReleaseAPI pairs with ConfigureMimerexAPI and disposes the library.
 */
using Mimerex.API.Setting;
using Mimerex.API.Setting.Hangfire.MimerexBackgroundJob;
using Mimerex.Global.Connection;
using Castle.Windsor;
using System;
using System.Collections.Concurrent;
using System.Runtime.Caching;
using System.Web;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure
{
    public static class APIConfig
    {
        public static void ConfigureMimerexAPI()
        {
            ProviderSetting.ApplicationContextProvider = new ApplicationContextProvider();
            ProviderSetting.WebServiceAuthenticationProvider = AzureADHelper.GetApiAuthProvider();            
            ProviderSetting.BackgroundJobClientProvider = new BackgroundJobClientProvider();
            LibraryLifecycle.CurrentContainer = new WindsorContainer();
            LibraryLifecycle.CurrentContainer.Install(Castle.Windsor.Installer.FromAssembly.This());
            // Without multitenancy ProviderSetting.CacheProvider is left untouched here.
            if (Multitenant.IsEnabled)
            {
                Mimerex.API.Setting.ProviderSetting.CacheProvider = new WebAppCacheProvider();
            }
            // Init runs only after the providers and container are set, so new registrations
            // belong above this call.
            LibraryLifecycle.Init();
        }

        public static void ReleaseAPI()
        {
            LibraryLifecycle.DisposeLibrary();
        }

        /// <summary>
        /// ApplicationContextProvider pro Mimerex.API knihovnu
        /// </summary>
        private class ApplicationContextProvider : Mimerex.API.Context.IApplicationContextProvider
        {
            public string GetApplicationName()
            {
                return "MIMEREX WebApp";
            }

            public int GetCurrentPersonId()
            {
                // Yields 0 when the request has no person principal.
                return PersonPrincipal.Current?.LocalIdentity.Details.iPersonId ?? 0;
            }

            /// <summary>
            /// Needs a live HTTP request, since HttpContext.Current is dereferenced without a null
            /// check; the host name selects the tenant's connection string.
            /// </summary>
            public string GetDatabaseName()
            {
                return ConnectionStringHelper.GetDatabaseName(ConnectionStringHelper.GetConnectionString(HttpContext.Current.Request.Url.DnsSafeHost));
            }
            public string GetOrganization()
            {
                return Multitenant.GetCurrentOrganizationName(HttpContext.Current.Request.Url.DnsSafeHost) ?? String.Empty;
            }

            public string GetUserComputerName()
            {
                // A reverse DNS lookup of the client IP is tried first. Any failure, including a
                // null address when there is no request, falls back to UserHostName, which is null
                // without a request.
                var context = HttpContext.Current;
                try
                {
                    return System.Net.Dns.GetHostEntry(context?.Request.UserHostAddress)?.HostName;
                }
                catch (Exception)
                {
                    return context?.Request.UserHostName;
                }
            }

            public string GetUserIPAddress()
            {
                return HttpContext.Current?.Request.UserHostAddress;
            }

            public string GetConnectionString()
            {
                return ConnectionStringHelper.GetConnectionString(HttpContext.Current.Request.Url.DnsSafeHost);
            }
        }

        /// <summary>
        /// Cache poskytovaný do Mimerex.API
        /// Pro multitenant nutné cachovat dle domény -> každý objekt v cache má svou instanci
        /// </summary>
        private class WebAppCacheProvider : Mimerex.API.Context.ICacheProvider
        {
            /// <summary>
            /// Static, so all provider instances share one MemoryCache per lower-cased host; host
            /// names differing only in case share a cache.
            /// </summary>
            private static ConcurrentDictionary<string, MemoryCache> CacheMap = new ConcurrentDictionary<string, MemoryCache>();
            public MemoryCache GetCache()
            {
                var domain = HttpContext.Current.Request.Url.DnsSafeHost.ToLower();
                return CacheMap.GetOrAdd(domain, (d) =>
                {
                    return new MemoryCache(d);
                });               
            }
        }

        /// <summary>
        /// Background joby pro Mimerex.API
        /// Multitenant refaktor - vytvářet job klienta dle aktuální domény
        /// </summary>
        private class BackgroundJobClientProvider : Mimerex.API.Context.IBackgroundJobClientProvider
        {
            /// <summary>
            /// Holds one client factory per lower-cased host, built from that tenant's connection
            /// string on first use and reused by later requests.
            /// </summary>
            private static readonly ConcurrentDictionary<string, Func<Hangfire.IBackgroundJobClient>> ClientMap = new ConcurrentDictionary<string, Func<Hangfire.IBackgroundJobClient>>();
            public Func<Hangfire.IBackgroundJobClient> GetProvider()
            {
                var domain = HttpContext.Current.Request.Url.DnsSafeHost.ToLower();                
                return ClientMap.GetOrAdd(domain, (d) => 
                {                     
                    return MimerexBackgroundJobClientFactory.Invoke(ConnectionStringHelper.GetConnectionString(domain));
                });
            }
        }
    }
}
