/*
 * Holds one lazily created, process-wide MemoryCache named EnterpriseSearchCache behind a private
 * lock object. Cache creates the instance on first access with double-checked locking. Clear
 * disposes the instance and nulls the field, so the next access builds a fresh, empty cache.
 */
using System;
using System.Runtime.Caching;

namespace Aras.Server.Core.InternalMethods.EnterpriseSearch.Cache
{
    internal static class EnterpriseSearchCache
    {
        private static readonly object _syncPrim = new object();
        private static MemoryCache _cache;

        public static MemoryCache Cache
        {
            get
            {
                if (_cache == null)
                {
                    lock (_syncPrim)
                    {
                        //Double checked locking.
                        if (_cache == null)
                        {
                            _cache = new MemoryCache("EnterpriseSearchCache");
                        }
                    }
                }

                return _cache;
            }
        }

        public static void Clear()
        {
            lock (_syncPrim)
            {
                if(_cache == null)
                {
                    return;
                }

                // A caller still holding the old reference now has a disposed cache.
                _cache.Dispose();
                _cache = null;
            }
        }
    }
}
