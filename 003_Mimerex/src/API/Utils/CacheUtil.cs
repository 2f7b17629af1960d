using System;
using System.Runtime.Caching;
using Mimerex.API.Setting;

namespace Mimerex.API.Utils
{
    /// <summary>
    /// Items cached by key for a number of minutes, in the cache of ProviderSetting.CacheProvider
    /// when one is set (for instance one per tenant), otherwise in MemoryCache.Default.
    /// </summary>
    public static class CacheUtil
    {
        public const int DefaultMinutes = 60;

        private static readonly object CreateLock = new object();

        private static MemoryCache Cache
        {
            get { return ProviderSetting.CacheProvider?.GetCache() ?? MemoryCache.Default; }
        }

        /// <summary>
        /// Returns the cached item; when there is none (or it is of another type), creates it once
        /// with create and keeps it for the given minutes from now.
        /// </summary>
        public static T GetOrCreateCachedItem<T>(string key, Func<T> create, int minutes = DefaultMinutes)
        {
            return GetOrCreateCachedItem(key, create, minutes, CacheItemPriority.Default, false);
        }

        /// <summary>
        /// As above; a sliding item is kept for cacheLength minutes from its last use, and an item
        /// of priority NotRemovable is not dropped when memory runs short.
        /// </summary>
        public static T GetOrCreateCachedItem<T>(string key, Func<T> create, int cacheLength, CacheItemPriority priority = CacheItemPriority.Default, bool slidingExpiration = false)
        {
            var cache = Cache;
            if (cache.Get(key) is T cached)
            {
                return cached;
            }
            lock (CreateLock)
            {
                if (cache.Get(key) is T created)
                {
                    return created;
                }
                T value = create();
                if (value != null)
                {
                    cache.Set(key, value, Policy(cacheLength, priority, slidingExpiration));
                }
                return value;
            }
        }

        private static CacheItemPolicy Policy(int minutes, CacheItemPriority priority, bool slidingExpiration)
        {
            var policy = new CacheItemPolicy { Priority = priority };
            if (slidingExpiration)
            {
                policy.SlidingExpiration = TimeSpan.FromMinutes(minutes);
            }
            else
            {
                policy.AbsoluteExpiration = DateTimeOffset.UtcNow.AddMinutes(minutes);
            }
            return policy;
        }

        public static bool TryGetFromCache<T>(string key, out T value)
        {
            if (Cache.Get(key) is T cached)
            {
                value = cached;
                return true;
            }
            value = default(T);
            return false;
        }

        /// <summary>
        /// Stores the item under the key for the given minutes from now, replacing any item there.
        /// </summary>
        public static void UpdateOrCreateItem<T>(string key, T value, int minutes = DefaultMinutes)
        {
            if (value == null)
            {
                RemoveItem(key);
                return;
            }
            Cache.Set(key, value, DateTimeOffset.UtcNow.AddMinutes(minutes));
        }

        public static void RemoveItem(string key)
        {
            Cache.Remove(key);
        }
    }
}
