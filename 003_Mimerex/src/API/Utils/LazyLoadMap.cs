using System;
using System.Collections.Concurrent;

namespace Mimerex.API.Utils
{
    /// <summary>
    /// A map whose values are loaded by the given function the first time their key is asked for,
    /// then kept (typically the map itself is kept in CacheUtil).
    /// </summary>
    public class LazyLoadMap<TKey, TValue>
    {
        private readonly Func<TKey, TValue> load;
        private readonly ConcurrentDictionary<TKey, Lazy<TValue>> values = new ConcurrentDictionary<TKey, Lazy<TValue>>();

        public LazyLoadMap(Func<TKey, TValue> load)
        {
            this.load = load;
        }

        public TValue GetOrCreateValue(TKey key)
        {
            var lazy = values.GetOrAdd(key, k => new Lazy<TValue>(() => load(k)));
            try
            {
                return lazy.Value;
            }
            catch
            {
                // A failed load is not kept: the next call tries again.
                values.TryRemove(key, out _);
                throw;
            }
        }

        public void SetValue(TKey key, TValue value)
        {
            values[key] = new Lazy<TValue>(() => value);
        }

        public bool RemoveKey(TKey key)
        {
            return values.TryRemove(key, out _);
        }

        public void Clear()
        {
            values.Clear();
        }
    }
}
