/*
 * Builds the MemoryCache item policy for EnabledCache from the shared settings, copying only the
 * sliding expiration from CacheSettings.
 */
using System.Diagnostics.CodeAnalysis;
using System.Runtime.Caching;

namespace Aras.Server.Core.AccessControl.Cache
{
    internal class CacheItemPolicyCore
    {
        private readonly AccessControlCacheSettings _cacheSettings;

        public CacheItemPolicyCore([NotNull] AccessControlCacheSettings cacheSettings)
        {
            _cacheSettings = cacheSettings;
        }

        public CacheItemPolicy Get()
        {
            // Stays null when CacheSettings is absent, so the caller gets no policy at all rather
            // than a default one.
            CacheItemPolicy cacheItemPolicy = null;
            if (_cacheSettings.CacheSettings != null)
            {
                cacheItemPolicy = new CacheItemPolicy
                {
                    SlidingExpiration = _cacheSettings.CacheSettings.SlidingExpiration,
                };
            }
            return cacheItemPolicy;
        }
    }
}
