// Stand-in for the host's cache managers: one in-memory dictionary of keyed values.
using System;
using System.Collections.Concurrent;

namespace Nop.Core.Caching
{
    public interface ICacheManager
    {
        T Get<T>(string key, Func<T> acquire, int? cacheTime = null);

        bool IsSet(string key);

        void Clear();
    }

    public interface IStaticCacheManager : ICacheManager
    {
    }

    public class MemoryCacheManager : IStaticCacheManager
    {
        private readonly ConcurrentDictionary<string, object> _cache = new ConcurrentDictionary<string, object>();

        /// <summary>
        /// cacheTime is ignored, so entries never expire, unlike the host's timed cache.
        /// </summary>
        public virtual T Get<T>(string key, Func<T> acquire, int? cacheTime = null)
        {
            return (T)_cache.GetOrAdd(key, _ => acquire());
        }

        public virtual bool IsSet(string key) => _cache.ContainsKey(key);

        public virtual void Clear() => _cache.Clear();
    }
}
