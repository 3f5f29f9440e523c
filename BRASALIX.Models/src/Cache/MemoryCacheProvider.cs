/*
 * Wraps a MemoryCache behind ICacheProvider. Every method goes through the Cache property, so a
 * subclass that overrides it moves all reads and writes to its own store.
 */
using System;
using System.Runtime.Caching;

namespace BRASALIX.Models
{
    /// <summary>
    /// In-process cache; cacheTime is in minutes, sliding or absolute.
    /// </summary>
    public class MemoryCacheProvider : ICacheProvider
    {
        protected virtual MemoryCache Cache
        {
            get { return MemoryCache.Default; }
        }

        public object Get(string key)
        {
            return Cache.Get(key);
        }

        public void Set(string key, object data, int cacheTime = 1440, bool IsSliding = true)
        {
            // A null item is skipped rather than stored, because MemoryCache does not accept null
            // values, so IsSet stays false for that key.
            if (data == null)
                return;
            var policy = new CacheItemPolicy();
            // With the default of 1440 minutes, a sliding entry lasts a day after its last access,
            // and an absolute one ends a day after this call.
            if (IsSliding)
                policy.SlidingExpiration = TimeSpan.FromMinutes(cacheTime);
            else
                policy.AbsoluteExpiration = DateTimeOffset.Now.AddMinutes(cacheTime);
            Cache.Set(key, data, policy);
        }

        public bool IsSet(string key)
        {
            return Cache.Contains(key);
        }

        public void Invalidate(string key)
        {
            Cache.Remove(key);
        }
    }
}
