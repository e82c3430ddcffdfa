/*
 * Turns CacheDependencyAttribute declarations into ICacheableDependency objects. It invokes each
 * attribute's static provider method and validates the CacheItemTypeRegion that method returns.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Aras.Server.Core
{
    internal static class CacheDependenciesResolver
    {
        /// <summary>
        /// Scans every type in the assembly and yields one dependency per attribute. A class can
        /// carry several attributes. The query is lazy, so Create runs and may throw only when the
        /// result is enumerated.
        /// </summary>
        public static IEnumerable<ICacheableDependency> Resolve(Assembly assembly)
        {
            return assembly.GetTypes()
                .SelectMany(x => x.GetCustomAttributes<CacheDependencyAttribute>())
                .Select(Create);
        }

        internal static ICacheableDependency Create(CacheDependencyAttribute attribute)
        {
            var type = attribute.CacheItemTypeRegionProviderType;
            var methodName = attribute.CacheItemTypeRegionProviderMethodName;
            // The provider method may be public or non-public, but it must be static, because it
            // is invoked without a target.
            var method = type.GetMethod(methodName, BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);

            if (method == null)
            {
                throw new WrongCacheRegistrationException($"CacheItemTypeRegion provider method with name '{methodName}' was not found for type '{type.Name}'");
            }
            // The method is called with no arguments. A null result, or a result of any other
            // type, fails the pattern match.
            if (!(method.Invoke(null, null) is CacheItemTypeRegion cacheItemTypeRegion))
            {
                throw new WrongCacheRegistrationException($"Could not resolve CacheItemTypeRegion from type '{type.Name}'");
            }
            // A region with zero item types is rejected, so each dependency names at least one
            // item type.
            if (!cacheItemTypeRegion.ItemTypes.Any())
            {
                throw new WrongCacheRegistrationException($"ItemTypeRegion is empty for '{type.Name}' type");
            }
            // The provider type from the attribute is recorded as Cacheable, together with the
            // attribute's segment.
            return new CacheableDependency(type, cacheItemTypeRegion, attribute.SegmentType);
        }
    }
}
