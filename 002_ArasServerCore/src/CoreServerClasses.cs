/*
 * Carries data for item-copy runs. CopiedItemInfo records the new id and item type of a copy and
 * compares by value. CopiedItemsList maps keys to those records and also keeps the root item's
 * original id and its copy. CopyItemOptions collects the flags and root-item references for one
 * copy run.
 */
using System;
using System.Collections.Generic;
using System.Xml;

namespace Aras.Server.Core
{
    public class CopiedItemInfo : IEquatable<CopiedItemInfo>
    {
        public CopiedItemInfo(string newId, ItemTypeInfo itemType)
        {
            NewId = newId;
            ItemType = itemType;
        }

        public string NewId {get;}

        internal ItemTypeInfo ItemType { get; }

        public string ItemTypeName => ItemType.Name;

        public bool Equals(CopiedItemInfo other)
        {
            if (other == null)
            {
                return false;
            }

            // Two infos are equal when both NewId and the item type's name match ordinally, so
            // case differences make them unequal.
            return NewId.Equals(other.NewId, StringComparison.Ordinal) && ItemTypeName.Equals(other.ItemTypeName, StringComparison.Ordinal);
        }

        public override bool Equals(object obj)
        {
            if (obj == null)
            {
                return false;
            }

            if (ReferenceEquals(this, obj))
            {
                return true;
            }

            // The exact-type check keeps an instance of a derived class from equalling a base
            // instance.
            if (obj.GetType() != GetType())
            {
                return false;
            }

            return Equals((CopiedItemInfo)obj);
        }

        public override int GetHashCode()
        {
            // Multiplying by the prime 397 before the XOR spreads the id hash, so swapped inputs
            // are less likely to collide.
            return ((NewId != null ? NewId.GetHashCode() : 0) * 397) ^ (ItemType != null ? ItemType.GetHashCode() : 0);
        }
    }

    internal class CopiedItemsList : Dictionary<string, CopiedItemInfo>
    {
        internal CopiedItemInfo RootItemCopiedAs;
        internal string RootItemOriginalId;

        public CopiedItemsList() : base() { }
    }

    internal class CopyItemOptions
    {
        internal bool CopyConfigId;
        internal bool LockItem;
        internal bool LockRelatedItem;
        internal string PredefinedSourceId;
        /// <summary>
        /// This is the only option that defaults to true; the other flags start false and the
        /// references start null.
        /// </summary>
        internal bool CopyRelatedItem = true;
        internal XmlElement RootItemOriginal;
        internal CopiedItemInfo RootItemCopiedAs;
        internal string RootItemOriginalId;
        internal bool IsVersioning;
        internal bool IgnorePermissions;

        public CopyItemOptions() { }
    }
}
