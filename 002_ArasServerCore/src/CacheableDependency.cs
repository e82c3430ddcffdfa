/*
 * Holds a provider type with its CacheItemTypeRegion and cache segment, as built by
 * CacheDependenciesResolver. Its equality lets the HashSet in CacheDependencies drop repeated
 * registrations.
 */
namespace Aras.Server.Core
{
    using System;
    using Aras.Server.Core.Abstractions.Internal;

    internal class CacheableDependency : ICacheableDependency
    {
        public CacheableDependency(Type cacheable, CacheItemTypeRegion itemTypeRegion, CacheSegmentType cacheSegmentType)
        {
            this.Cacheable = cacheable;
            this.ItemTypeRegion = itemTypeRegion;
            this.CacheSegmentType = cacheSegmentType;
        }

        public CacheItemTypeRegion ItemTypeRegion { get; }

        public CacheSegmentType CacheSegmentType { get; }

        public Type Cacheable { get; }

        public override bool Equals(object obj)
        {
            if (obj == null)
            {
                return false;
            }

            // Two dependencies are equal when segment, provider type and region all match.
            // GetHashCode mixes the same three fields, so equal instances hash alike.
            var other = (CacheableDependency)obj;
            return other.CacheSegmentType == CacheSegmentType &&
                other.Cacheable == Cacheable &&
                other.ItemTypeRegion.Equals(ItemTypeRegion);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                // Starting from 71, each step multiplies by 457 and XORs in one field's hash, and
                // unchecked lets the multiplication wrap instead of throwing on overflow.
                var hash = 71;
                hash = (hash * 457) ^ Cacheable.GetHashCode();
                hash = (hash * 457) ^ ItemTypeRegion.GetHashCode();
                hash = (hash * 457) ^ CacheSegmentType.GetHashCode();
                return hash;
            }
        }
    }
}
