/*
 * Turns each CacheDependencyAttribute found on the types of an assembly into a
 * CacheableDependency. It does this by calling the attribute's provider method and checking the
 * region that method returns. A missing method, a wrong return value or an empty region raises
 * WrongCacheRegistrationException.
 */
namespace Aras.Server.Core
{
    using System.Collections.Generic;
    using System.Linq;
    using System.Reflection;

    internal static class CacheDependenciesResolver
    {
        public static IEnumerable<ICacheableDependency> Resolve(Assembly assembly)
        {
            // The query is deferred, so provider methods run again each time the result is
            // enumerated. One attribute yields one dependency, so a class with two attributes
            // yields two.
            return assembly.GetTypes()
                .SelectMany(x => x.GetCustomAttributes<CacheDependencyAttribute>())
                .Select(Create);
        }

        internal static ICacheableDependency Create(CacheDependencyAttribute attribute)
        {
            var providerType = attribute.CacheItemTypeRegionProviderType;
            var methodName = attribute.CacheItemTypeRegionProviderMethodName;
            // Static methods of any visibility are searched, and instance methods are not found.
            var method = providerType.GetMethod(methodName, BindingFlags.Public | BindingFlags.Static | BindingFlags.NonPublic);

            if (method == null)
            {
                throw new WrongCacheRegistrationException($"CacheItemTypeRegion provider method with name '{methodName}' was not found for type '{providerType.Name}'");
            }

            // The method is invoked with no arguments. A null or non-region return value fails
            // this type test.
            if (!(method.Invoke(null, null) is CacheItemTypeRegion region))
            {
                throw new WrongCacheRegistrationException($"Could not resolve CacheItemTypeRegion from type '{providerType.Name}'");
            }

            // A region with no item types could never match in HasDependence, so it is rejected
            // here.
            if (!region.ItemTypes.Any())
            {
                throw new WrongCacheRegistrationException($"ItemTypeRegion is empty for '{providerType.Name}' type");
            }

            return new CacheableDependency(providerType, region, attribute.SegmentType);
        }
    }
}
