/*
 * A configuration entry for indexed files, whose type is always the File item type held in a
 * static field. InitializeFileItemType must run before any instance is built, otherwise the base
 * receives a null item type. The entry id also serves as its relationship id.
 */
using System;

namespace Aras.Server.Core.EnterpriseSearch
{
	internal class FileConfiguration : ItemTypeConfiguration
	{
		private static ItemTypeInfo _fileItemType;

		internal FileConfiguration(IndexedConfiguration indexedConfiguration, string id, string discoveryPath, ICacheItemType cacheItemType, ICacheProperties cacheProperties, string extensions)
			: base(indexedConfiguration, id, id, _fileItemType, discoveryPath, cacheItemType, cacheProperties)
		{
			// Extensions are uppercased; a null value stays null.
			Extensions = extensions?.ToUpperInvariant();
		}

		public string Extensions { get; }

		internal static void InitializeFileItemType(ICacheItemType cacheItemType)
		{
			_fileItemType = cacheItemType.GetItemType(CriteriaType.Name, "File");
		}
	}
}
