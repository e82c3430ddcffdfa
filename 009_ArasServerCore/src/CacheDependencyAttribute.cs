/*
 * Marks a class with a cache segment and a type whose static method supplies the item types the
 * cache depends on.
 */
using System;

namespace Aras.Server.Core
{
    /// <summary>
    /// AllowMultiple lets one class declare several segment and provider pairs.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class CacheDependencyAttribute : Attribute
    {
        public CacheSegmentType SegmentType { get; }
        public Type CacheItemTypeRegionProviderType { get; }
        public string CacheItemTypeRegionProviderMethodName { get; }

        /// <summary>
        /// The method name defaults to GetItemTypeDependencies. The arguments are checked when the
        /// attribute object is created, which happens when reflection reads the attribute.
        /// </summary>
        public CacheDependencyAttribute(CacheSegmentType segmentType, Type cacheItemTypeRegionProviderType, string cacheItemTypeRegionProviderMethodName = "GetItemTypeDependencies")
        {
            SegmentType = segmentType;
            CacheItemTypeRegionProviderType = cacheItemTypeRegionProviderType ?? throw new ArgumentNullException(nameof(cacheItemTypeRegionProviderType));
            // A whitespace-only name is rejected here too, and it also raises
            // ArgumentNullException.
            if (string.IsNullOrWhiteSpace(cacheItemTypeRegionProviderMethodName))
            {
                throw new ArgumentNullException(nameof(cacheItemTypeRegionProviderMethodName));
            }
            CacheItemTypeRegionProviderMethodName = cacheItemTypeRegionProviderMethodName;
        }
    }
}
