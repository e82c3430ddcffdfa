/*
 * Holds the properties of one source item type as a read-only cache entry. GetKey builds the cache
 * key from the source id. GetItemTypeDependencies ties the entry to the "Property" item type.
 * GetGuidsItemDependsOn lists the ids of every property so the cache can link the entry to those
 * items.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Aras.Server.Core
{
    [Serializable]
    internal class PropertiesList : ReadOnlyCollection<PropertyInfo>, Aras.IOME.ICacheable
    {
        /// <summary>
        /// ReadOnlyCollection wraps the given list without copying it, so later changes to that
        /// list show through this one.
        /// </summary>
        internal PropertiesList(IList<PropertyInfo> properties)
            : base(properties)
        {
        }

        internal static CacheItemTypeRegion GetItemTypeDependencies()
        {
            return new CacheItemTypeRegion(new string[] { "Property" });
        }

        /// <summary>
        /// The key pairs a fixed operation name with the source id, so each source item type gets
        /// its own entry.
        /// </summary>
        internal static System.Collections.ArrayList GetKey(string sourceId)
        {
            return new System.Collections.ArrayList { "GetPropertiesList", sourceId };
        }

        public string[] GetGuidsItemDependsOn()
        {
            // Each property adds thirteen ids, so two properties give 26 entries; the capacity is
            // only a starting size and the list grows as needed. Null ids are added as they are.
            List<string> guids = new List<string>(12 * Count);
            for (int i = 0; i < Count; i++)
            {
                PropertyInfo propertyInfo = this[i];
                guids.Add(propertyInfo.SourceId);
                guids.Add(propertyInfo.PermissionId);
                guids.Add(propertyInfo.Id);
                guids.Add(propertyInfo.CreatedById);
                guids.Add(propertyInfo.CurrentState);
                guids.Add(propertyInfo.ManagedById);
                guids.Add(propertyInfo.TeamId);
                guids.Add(propertyInfo.OwnedById);
                guids.Add(propertyInfo.RelatedId);
                guids.Add(propertyInfo.ModifiedById);
                guids.Add(propertyInfo.ConfigId);
                guids.Add(propertyInfo.LockedById);
                guids.Add(propertyInfo.LangId);
            }
            return guids.ToArray();
        }
    }
}
