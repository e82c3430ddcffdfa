/*
 * Routes cache adds and lookups to one of two implementations: EnabledCache when the shared
 * settings currently hold CacheSettings, DisabledCache when they do not. The choice is made again
 * on every call through the Cache property, so settings assigned after construction take effect.
 * The constructor rejects null dependencies.
 */
using System;
using System.Diagnostics.CodeAnalysis;

namespace Aras.Server.Core.AccessControl.Cache
{
    internal class AccessControlCache : IAccessControlCache
    {
        private readonly AccessControlCacheSettings _cacheSettings;
        private readonly EnabledCache _enabledCache;
        private readonly DisabledCache _disabledCache;

        /// <summary>
        /// Evaluated on each access, so setting or clearing CacheSettings later switches every
        /// following Add and Get to the other implementation.
        /// </summary>
        private IAccessControlCache Cache =>
            _cacheSettings.CacheSettings != null ?
            _enabledCache :
            _disabledCache;

        public AccessControlCache(
            [NotNull] AccessControlCacheSettings cacheSettings,
            [NotNull] EnabledCache enabledCache,
            [NotNull] DisabledCache disabledCache)
        {
            // Validation runs before any field is assigned, so a null argument throws
            // ArgumentNullException and no partly built instance exists.
            EnsureParameters(cacheSettings, enabledCache, disabledCache);
            _cacheSettings = cacheSettings;
            _enabledCache = enabledCache;
            _disabledCache = disabledCache;
        }

        public bool Add([NotNull] string key, [NotNull] object value)
        {
            return Cache.Add(key, value);
        }

        public object Get([NotNull] string key)
        {
            return Cache.Get(key);
        }

        private static void EnsureParameters(
            AccessControlCacheSettings cacheSettings,
            EnabledCache enabledCache,
            DisabledCache disabledCache
        )
        {
            if (cacheSettings == null)
            {
                throw new ArgumentNullException(nameof(cacheSettings));
            }
            if (enabledCache == null)
            {
                throw new ArgumentNullException(nameof(enabledCache));
            }
            if (disabledCache == null)
            {
                throw new ArgumentNullException(nameof(disabledCache));
            }
        }
    }
}
