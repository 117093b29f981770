/*
 * Caches results in the process-wide MemoryCache.Default, so every CacheManager instance shares
 * the same entries. ExecuteCached stores each value under its joined keys with an absolute expiry,
 * and next to it a marker under "sliding_" plus the key with a sliding expiry. A cached value is
 * reused only while both entries exist.
 */
using System;
using System.Runtime.Caching;

namespace Meldevia365.BLL.Managers
{
    public interface ICacheManager
    {
        T ExecuteCached<T>(Func<T> func, TimeSpan absoluteExpiration, TimeSpan slidingExpiration, params object[] keys);
        void AddOrUpdate(string key, object value, TimeSpan expiration);
    }

    public class CacheManager : ICacheManager
    {
        private readonly MemoryCache _cache = MemoryCache.Default;

        // The value stays until its absolute expiration passes or it goes unread for its sliding expiration; a zero time or a null value caches nothing
        public T ExecuteCached<T>(Func<T> func, TimeSpan absoluteExpiration, TimeSpan slidingExpiration, params object[] keys)
        {
            // Example: keys ("news", 3) give the key "news_3".
            string key = string.Join("_", keys);
            // A negative time on either expiry is treated like zero: the function runs on every
            // call.
            if (absoluteExpiration <= TimeSpan.Zero || slidingExpiration <= TimeSpan.Zero)
                return func();
            object cached = _cache.Get(key);
            // If either entry has expired, the value is computed again and both entries are
            // written anew.
            if (cached != null && _cache.Get("sliding_" + key) != null)
                return (T)cached;
            T value = func();
            if (value == null)
                return value;
            AddOrUpdate(key, value, absoluteExpiration);
            _cache.Set("sliding_" + key, key, new CacheItemPolicy { SlidingExpiration = slidingExpiration });
            return value;
        }

        public void AddOrUpdate(string key, object value, TimeSpan expiration)
        {
            // Set replaces any entry already stored under the key.
            _cache.Set(key, value, DateTimeOffset.UtcNow.Add(expiration));
        }
    }
}
