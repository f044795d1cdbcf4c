// Stand-in for the host's cache managers: one in-memory dictionary of keyed values.
using System;
using System.Collections.Concurrent;
using System.Linq;

namespace Nop.Core.Caching
{
    public interface ICacheManager
    {
        T Get<T>(string key, Func<T> acquire, int? cacheTime = null);

        void Set(string key, object data, int cacheTime);

        bool IsSet(string key);

        void Remove(string key);

        void RemoveByPrefix(string prefix);

        void Clear();
    }

    public interface IStaticCacheManager : ICacheManager
    {
    }

    public class MemoryCacheManager : IStaticCacheManager
    {
        private readonly ConcurrentDictionary<string, object> _cache = new ConcurrentDictionary<string, object>();

        public virtual T Get<T>(string key, Func<T> acquire, int? cacheTime = null)
        {
            return (T)_cache.GetOrAdd(key, _ => acquire());
        }

        public virtual void Set(string key, object data, int cacheTime)
        {
            if (data != null)
                _cache[key] = data;
        }

        public virtual bool IsSet(string key) => _cache.ContainsKey(key);

        public virtual void Remove(string key) => _cache.TryRemove(key, out _);

        public virtual void RemoveByPrefix(string prefix)
        {
            foreach (var key in _cache.Keys.Where(k => k.StartsWith(prefix, StringComparison.InvariantCultureIgnoreCase)))
                Remove(key);
        }

        public virtual void Clear() => _cache.Clear();
    }
}
