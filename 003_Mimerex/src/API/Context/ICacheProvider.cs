using System.Runtime.Caching;

namespace Mimerex.API.Context
{
    /// <summary>
    /// Gives the cache that CacheUtil keeps its items in (for instance one cache per tenant).
    /// </summary>
    public interface ICacheProvider
    {
        MemoryCache GetCache();
    }
}
