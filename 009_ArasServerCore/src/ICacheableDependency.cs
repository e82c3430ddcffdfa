/*
 * Describes one registered cache dependency: the type that owns it, its cache segment and the item
 * type region it watches. CacheableDependency is the immutable value object built by the resolver.
 * Its equality and hash code are based on all three properties.
 */
using System;

namespace Aras.Server.Core
{
    internal interface ICacheableDependency
    {
        CacheItemTypeRegion ItemTypeRegion { get; }

        CacheSegmentType CacheSegmentType { get; }
        Type Cacheable { get; }
    }

    internal class CacheableDependency : ICacheableDependency
    {
        public CacheItemTypeRegion ItemTypeRegion { get; }
        public CacheSegmentType CacheSegmentType { get; }
        public Type Cacheable { get; }

        public CacheableDependency(Type cacheable, CacheItemTypeRegion itemTypeRegion, CacheSegmentType cacheSegmentType)
        {
            Cacheable = cacheable;
            ItemTypeRegion = itemTypeRegion;
            CacheSegmentType = cacheSegmentType;
        }

        /// <summary>
        /// Two dependencies are equal when their segments match, their Type references are the same
        /// and their regions are equal.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj == null) return false;

            var cacheableDependency = (CacheableDependency)obj;
            return cacheableDependency.CacheSegmentType == CacheSegmentType 
                   && cacheableDependency.Cacheable == Cacheable 
                   && cacheableDependency.ItemTypeRegion.Equals(ItemTypeRegion);
        }

        /// <summary>
        /// Each property is folded in by multiplying by 457 and then applying XOR, in that order
        /// because of operator precedence. Overflow wraps silently in the default unchecked
        /// context. The result stays consistent with Equals only if CacheItemTypeRegion's hash code
        /// agrees with its Equals.
        /// </summary>
        public override int GetHashCode()
        {
            var hash = 71;
            hash = hash * 457 ^ Cacheable.GetHashCode();
            hash = hash * 457 ^ ItemTypeRegion.GetHashCode();
            hash = hash * 457 ^ CacheSegmentType.GetHashCode();
            return hash;
        }
    }
}
