using System;
using System.Collections.Generic;

namespace Aras.Server.Core
{
    /// <summary>
    /// Represents cache regions that keep an item cached until specified
    /// item types are updated.
    /// </summary>
    public class CacheItemTypeRegion
    {
        private readonly HashSet<string> _itemTypes;

        /// <summary>
        /// Creates a region object with empty item types collection.
        /// </summary>
        public CacheItemTypeRegion()
        {
            // Names compare ordinally, so names differing only in case count as different item
            // types.
            _itemTypes = new HashSet<string>(ItemTypeNameComparer.Instance);
        }

        /// <summary>
        /// Creates a region object with specified item types collection.
        /// </summary>
        public CacheItemTypeRegion(IEnumerable<string> itemTypes)
        {
            if (itemTypes == null)
            {
                throw new ArgumentNullException("itemTypes");
            }
            // Duplicate names collapse into one entry.
            _itemTypes = new HashSet<string>(itemTypes, ItemTypeNameComparer.Instance);
        }

        /// <summary>
        /// Creates a region object with specified item types collection and region id.
        /// </summary>
        public CacheItemTypeRegion(IEnumerable<string> itemTypes, string regionId) : this(itemTypes)
        {
            // Only this constructor sets RegionId. The others leave it null.
            if (regionId == null)
            {
                throw new ArgumentNullException("regionId");
            }
            RegionId = regionId;
        }

        /// <summary>
        /// An IEnumerable collection of item type names.
        /// </summary>
        public IReadOnlyCollection<string> ItemTypes => _itemTypes;

        /// <summary>
        /// Cache region id.
        /// </summary>
        public string RegionId { get; }

        public override bool Equals(object? obj)
        {
            var other = obj as CacheItemTypeRegion;
            // Item type order is ignored: two regions match on an equal id and the same set of
            // names.
            return other != null && RegionId == other.RegionId && _itemTypes.SetEquals(other.ItemTypes);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                var hash = 0x47;
                hash = hash * 0x1D5 ^ RegionId?.GetHashCode() ?? 0;
                if (ItemTypes is null)
                {
                    hash = hash * 0x1D5 ^ 0x0;
                }
                else
                {
                    // XOR over the names is order-independent, which matches the set comparison in
                    // Equals. String hash codes are randomized per process in .NET, so this value
                    // must not be persisted or shared between processes.
                    foreach (var itemType in ItemTypes)
                    {
                        hash ^= itemType != null ? itemType.GetHashCode() : 0;
                    }
                }
                return hash;

            }
        }
    }

    class ItemTypeNameComparer : IEqualityComparer<string>
    {
        public static readonly ItemTypeNameComparer Instance = new ItemTypeNameComparer();

        /// <summary>
        /// Ordinal equality and the default string hash agree, as HashSet requires.
        /// </summary>
        public bool Equals(string? x, string? y)
        {
            return string.Equals(x, y, StringComparison.Ordinal);
        }

        public int GetHashCode(string obj)
        {
            return obj.GetHashCode();
        }
    }
}
