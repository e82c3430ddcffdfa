/*
 * A cache region described as a set of item type names plus an optional region id. Two regions are
 * equal when their ids match and their name sets hold the same members, whatever the order.
 */
using System;
using System.Collections.Generic;

namespace Aras.Server.Core
{
    public class CacheItemTypeRegion
    {
        private readonly HashSet<string> _itemTypes;
        public CacheItemTypeRegion()
        {
            // Names are compared with ordinal, case-sensitive equality, and duplicate names in the
            // input collapse into one entry.
            _itemTypes = new HashSet<string>(ItemTypeNameComparer.Instance);
        }

        public CacheItemTypeRegion(IEnumerable<string> itemTypes)
        {
            if (itemTypes == null)
            {
                throw new ArgumentNullException(nameof(itemTypes));
            }

            _itemTypes = new HashSet<string>(itemTypes, ItemTypeNameComparer.Instance);
        }

        public CacheItemTypeRegion(IEnumerable<string> itemTypes, string regionId)
            : this(itemTypes)
        {
            if (regionId == null)
            {
                throw new ArgumentNullException(nameof(regionId));
            }

            // Only this constructor sets RegionId; the other two leave it null.
            RegionId = regionId;
        }

        public IReadOnlyCollection<string> ItemTypes => _itemTypes;

        public string RegionId { get; }

        public override bool Equals(object obj)
        {
            return obj is CacheItemTypeRegion region &&
                   RegionId == region.RegionId &&
                   _itemTypes.SetEquals(region.ItemTypes);
        }

        public override int GetHashCode()
        {
            int hc = 71;
            hc = hc * 457 ^ RegionId?.GetHashCode() ?? 0;
            if (ItemTypes != null)
            {
                foreach (var obj in ItemTypes)
                {
                    unchecked
                    {
                        // XOR does not depend on enumeration order, which matches the order-free
                        // SetEquals used in Equals.
                        hc ^= obj != null ? obj.GetHashCode() : 0;
                    }
                }
            }
            else
            {
                hc = hc * 457 ^ 0;
            }
            return hc;
        }
    }

    internal class ItemTypeNameComparer : IEqualityComparer<string>
    {
        public static readonly ItemTypeNameComparer Instance = new ItemTypeNameComparer();

        public bool Equals(string x, string y)
        {
            // Ordinal equality pairs with string.GetHashCode, which is also ordinal, so equal
            // names hash alike.
            return string.Equals(x, y, StringComparison.Ordinal);
        }

        public int GetHashCode(string obj)
        {
            return obj.GetHashCode();
        }
    }
}
