/*
 * Marks a class with a cache segment and a provider type whose static method returns the
 * CacheItemTypeRegion the class depends on. Several instances may sit on one class, and
 * CacheDependenciesResolver reads them.
 */
namespace Aras.Server.Core
{
    using System;

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class CacheDependencyAttribute : Attribute
    {
        public CacheDependencyAttribute(CacheSegmentType segmentType, Type cacheItemTypeRegionProviderType, string cacheItemTypeRegionProviderMethodName = "GetItemTypeDependencies")
        {
            this.SegmentType = segmentType;
            this.CacheItemTypeRegionProviderType = cacheItemTypeRegionProviderType ?? throw new ArgumentNullException(nameof(cacheItemTypeRegionProviderType));

            // Names that are only whitespace are rejected as well as null or empty ones; the
            // default name is "GetItemTypeDependencies".
            if (string.IsNullOrWhiteSpace(cacheItemTypeRegionProviderMethodName))
            {
                throw new ArgumentNullException(nameof(cacheItemTypeRegionProviderMethodName));
            }

            this.CacheItemTypeRegionProviderMethodName = cacheItemTypeRegionProviderMethodName;
        }

        public CacheSegmentType SegmentType { get; }

        public Type CacheItemTypeRegionProviderType { get; }

        public string CacheItemTypeRegionProviderMethodName { get; }
    }
}
