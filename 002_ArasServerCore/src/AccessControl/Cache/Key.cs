/*
 * Turns a caller's key into the key used in the shared MemoryCache by prefixing it with the
 * configured cache id.
 */
using System;
using System.Diagnostics.CodeAnalysis;

namespace Aras.Server.Core.AccessControl.Cache
{
    internal class Key
    {
        private readonly AccessControlCacheSettings _cacheSettings;

        public Key([NotNull] AccessControlCacheSettings cacheSettings)
        {
            _cacheSettings = cacheSettings;
        }

        public string Get([NotNull] string key)
        {
            Ensure(key);
            // Example: CacheId "abc" and key "user1" give "$abc$__user1". CacheSettings must be
            // non-null here; EnabledCache is only chosen when it is.
            return "$" + _cacheSettings.CacheSettings.CacheId + "$__" + key;
        }

        private static void Ensure(string key)
        {
            if (key == null)
            {
                throw new ArgumentNullException(nameof(key));
            }
        }
    }
}
