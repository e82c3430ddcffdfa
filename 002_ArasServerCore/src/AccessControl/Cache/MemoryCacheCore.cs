/*
 * One static MemoryCache, named after this type, shared by every EnabledCache in the process,
 * whatever its lifetime scope.
 */
using System.Diagnostics.CodeAnalysis;
using System.Runtime.Caching;

namespace Aras.Server.Core.AccessControl.Cache
{
    internal static class MemoryCacheCore
    {
        private static readonly MemoryCache Cache = new MemoryCache($"{typeof(MemoryCacheCore)}");

        public static bool Add([NotNull] string key, [NotNull] object value, CacheItemPolicy cacheItemPolicy)
        {
            return Cache.Add(key, value, cacheItemPolicy);
        }

        public static object Get([NotNull] string key)
        {
            return Cache.Get(key);
        }

        public static long Clear()
        {
            // Trim(100) asks MemoryCache to remove 100 percent of its entries. The returned count
            // is the number of entries removed.
            return Cache.Trim(100);
        }
    }
}
