/*
 * One ES indexed configuration: a root item type, its indexed item type entries and its indexed
 * file entries. Counting and versioned-type queries run over both lists together through
 * AllIndexedConfigurations.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Aras.Server.Core.EnterpriseSearch
{
	internal class IndexedConfiguration
	{
		private readonly string _name;

		public string Id { get; }
		public ItemTypeInfo RootType { get; }
		public List<ItemTypeConfiguration> IndexedItemTypes { get; }
		public List<FileConfiguration> IndexedFiles { get; }

		/// <summary>
		/// Only IndexedItemTypes are searched, and the result is null if no entry's discovery path
		/// is root.
		/// </summary>
		public ItemTypeConfiguration RootConfiguration => IndexedItemTypes.FirstOrDefault(c => c.IsRoot);

		/// <summary>
		/// Each read builds a new read-only list with item types first, then files. Later changes
		/// to the two lists are not reflected in an earlier result.
		/// </summary>
		public ICollection<ItemTypeConfiguration> AllIndexedConfigurations
        {
			get
            {
				var list = new List<ItemTypeConfiguration>();
				list.AddRange(IndexedItemTypes);
				list.AddRange(IndexedFiles);
				return list.AsReadOnly();
            }
        }

		internal IndexedConfiguration(string id, string name, ItemTypeInfo rootType)
		{
			Id = id;
			_name = name;
			RootType = rootType;
			IndexedItemTypes = new List<ItemTypeConfiguration>();
			IndexedFiles = new List<FileConfiguration>();
		}

		public override string ToString()
		{
			return string.Format(CultureInfo.InvariantCulture, "ES Indexed Configuration \"{0}\" of item type \"{1}\"", _name, RootType.Name);
		}

		public int CountIndexingTypeEntries(string indexedTypeId)
		{
			// assumes each IndexedITemType gets looped only once
			return AllIndexedConfigurations.Count(it => it.IndexedType.Id == indexedTypeId);
		}

		/// <summary>
		/// Sums, over every entry, the discovery path members of the given type that are tracking
		/// relationships. A type appearing in three paths adds 3.
		/// </summary>
		public int CountTrackingRelationshipEntries(string indexedTypeId)
		{
			int result = 0;
			foreach (var indexedType in AllIndexedConfigurations)
			{
				result += indexedType.DiscoveryPath.Members.Count(m => m.ItemType.Id == indexedTypeId && m.IsTrackingRelationship);
			}

			return result;
		}

		/// <summary>
		/// Keyed by the entry object; each value is the list of versioned item types from that
		/// entry's discovery path.
		/// </summary>
		public Dictionary<ItemTypeConfiguration, List<ItemTypeInfo>> GetVersionedItemTypes()
		{
			var retVal = new Dictionary<ItemTypeConfiguration, List<ItemTypeInfo>>();

			foreach (var indexedItemType in AllIndexedConfigurations)
			{
				retVal[indexedItemType] = indexedItemType.DiscoveryPath.GetVersionedItemTypes();
			}

			return retVal;
		}		
	}
}
