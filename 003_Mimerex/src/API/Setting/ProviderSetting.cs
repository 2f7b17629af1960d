using Mimerex.API.Context;

namespace Mimerex.API.Setting
{
    /// <summary>
    /// Providers that the hosting application hands to the library before LibraryLifecycle.Init.
    /// </summary>
    public static class ProviderSetting
    {
        public static IApplicationContextProvider ApplicationContextProvider { get; set; }

        public static IWebServiceAuthenticationProvider WebServiceAuthenticationProvider { get; set; }

        public static IBackgroundJobClientProvider BackgroundJobClientProvider { get; set; }

        /// <summary>
        /// When null, CacheUtil keeps its items in MemoryCache.Default.
        /// </summary>
        public static ICacheProvider CacheProvider { get; set; }
    }
}
