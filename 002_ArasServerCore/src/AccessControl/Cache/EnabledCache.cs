/*
 * Stores and reads values in the process-wide MemoryCacheCore. Each key is prefixed through Key
 * with the configured cache id, each value is checked by Value, and each insert gets the sliding
 * expiration from CacheItemPolicyCore.
 */
using System.Diagnostics.CodeAnalysis;
using System.Runtime.Caching;

namespace Aras.Server.Core.AccessControl.Cache
{
    internal class EnabledCache : IAccessControlCache
    {
        private readonly Key _key;
        private readonly CacheItemPolicyCore _cacheItemPolicy;

        public EnabledCache(Key key, CacheItemPolicyCore cacheItemPolicy)
        {
            _key = key;
            _cacheItemPolicy = cacheItemPolicy;
        }

        public bool Add([NotNull] string key, [NotNull] object value)
        {
            // Arguments are evaluated left to right, so a null key throws before the value is
            // checked. The call returns false when the prefixed key already exists, and the
            // existing entry is kept.
            return MemoryCacheCore.Add(Key(key), Value(value), CacheItemPolicy());
        }

        public object Get([NotNull] string key)
        {
            return MemoryCacheCore.Get(Key(key));
        }

        private static object Value(object value)
        {
            return AccessControl.Cache.Value.Get(value);
        }

        private string Key(string key)
        {
            return _key.Get(key);
        }

        private CacheItemPolicy CacheItemPolicy()
        {
            return _cacheItemPolicy.Get();
        }
    }
}
