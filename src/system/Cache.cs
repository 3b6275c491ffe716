/*
 * Process-wide store that keeps at most one object per type in MemoryCache.Default, keyed by the
 * lower-cased full type name. Keys returns the single lazily created instance. Add overwrites any
 * earlier entry for the same type, and Get returns null when there is none.
 */
using System;
using System.Collections.Concurrent;
using System.Runtime.Caching;


namespace com.galnotia.sw.core.system
{
    public sealed class Cache
    {
        private static readonly Lazy<Cache> keys = new Lazy<Cache>(() => new Cache(), true);

        private readonly MemoryCache _MemoryCache = MemoryCache.Default;
        private readonly Object lockObject = new Object();
        private Cache() { }

        public static Cache Keys => keys.Value;

        public void Add<T>(T data) where T : class
        {
            lock (lockObject)
            {
                var key = typeof(T).FullName.ToLowerInvariant();
                _MemoryCache[key] = data;
            }
        }

        public T Get<T>() where T : class
        {
            lock (lockObject)
            {
                var key = typeof(T).FullName.ToLowerInvariant();
                return _MemoryCache[key] as T;
            }
        }
    }
}
