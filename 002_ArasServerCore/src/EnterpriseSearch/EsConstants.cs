/*
 * Holds the shared names used by the ES code: item type names, property names, crawler types and
 * queue action labels. It also has two helpers. ToEsFormat renders a time as UTC text in a fixed
 * pattern. CreateIndexedQueueItem builds an unapplied ES_IndexQueue add item from a configuration,
 * a root id, an indexed id and an action.
 */
using System;
using System.Globalization;

#pragma warning disable RCS1090 // Add call to 'ConfigureAwait' (or vice versa).

namespace Aras.Server.Core.EnterpriseSearch
{
	internal static class EsConstants
	{
		public const string HardcodeIndexedTypePoly = "6CA4549A27714F83A0CD98F5C81CEC61";
		public const string HardcodeVersionedPropertyPoly = "A3CF9A03DAA64546A32EF2156A7ED79C";
		public const string HardcodeTrackingRelationshipPoly = "7E173771D11946369309D7CE7E8BD92D";

		public const string ItemTypeIndexedConfiguration = "ES_IndexedConfiguration";
		public const string ItemTypeIndexedType = "ES_IndexedType";
		public const string ItemTypeIndexedConfigurationType = "ES_IndexedConfigurationType";
		public const string ItemTypeIndexedFile = "ES_IndexedFile";
		public const string ItemTypeIndexedProperty = "ES_IndexedProperty";
		public const string ItemTypeIndexQueue = "ES_IndexQueue";

		public const string PropertyId = "id";
		public const string PropertySourceId = "source_id";
		public const string PropertyRelatedId = "related_id";
		public const string PropertyName = "name";
		public const string PropertyRootType = "root_type";
		public const string PropertyIndexedType = "indexed_type";
		public const string PropertyDiscoveryPath = "discovery_path";
		public const string PropertyExtensions = "extensions";
		public const string PropertyPropertyName = "property_name";
		public const string PropertyIsSearch = "is_search";
		public const string PropertyIsFacet = "is_facet";
		public const string PropertyIsUi = "is_ui";
		public const string PropertyIndexedOn = "indexed_on";

		public const string EsFileCrawlerType = "ESFILECRAWLER";
		public const string ESQueueCrawlerType = "ESQUEUECRAWLER";

		public const string EsActionDeleteIndexed = "Delete";
		public const string EsActionDeleteRoot = "Delete Root";

		/// <summary>
		/// The pattern has no zone marker. ToEsFormat converts to UTC first, so 14:30 local time at
		/// UTC+2 is written as 12:30.
		/// </summary>
		public const string DateTimePattern = "yyyy-MM-ddTHH:mm:ss";

		public const string UserIdEsAdmin = "1B88CFE00D91445E97FF345C3DF14BE4";

		public static string ToEsFormat(this DateTime dateTime)
		{
			// ToUniversalTime treats a DateTime of Unspecified kind as local time.
			return dateTime.ToUniversalTime().ToString(DateTimePattern, CultureInfo.InvariantCulture);
		}
		
		public static Aras.IOM.Item CreateIndexedQueueItem(Aras.IOM.Innovator innovator, ItemTypeConfiguration itemTypeConfiguration, string rootId, string indexedId, string action, string fileType)
		{
			var emptyItem = innovator.newItem(ItemTypeIndexQueue, "add");
			// Removes the id attribute from the new item node, so the add request carries no id of
			// its own.
			emptyItem.node.RemoveAttribute(PropertyId);
			emptyItem.setProperty("indexed_id", indexedId);
			emptyItem.setProperty("root_id", rootId);
			// RootType of the configuration must be set, otherwise reading Name throws.
			emptyItem.setProperty(PropertyRootType, itemTypeConfiguration.IndexedConfiguration.RootType.Name);
			emptyItem.setProperty("operation_type", action);
			// DateTime.Now is local time, but ToEsFormat stores it in UTC.
			emptyItem.setProperty("indexed_indexed_on", ToEsFormat(DateTime.Now));
			emptyItem.setProperty("status", "Not Started");

			// When a file type is given, indexed_type becomes the indexed type name, a colon and
			// the file type, such as "File:PDF" for a type named File. Otherwise it is the bare
			// type name.
			if (!string.IsNullOrEmpty(fileType))
			{
				emptyItem.setProperty(PropertyIndexedType, itemTypeConfiguration.IndexedType.Name + ":" + fileType);
			}
			else
			{
				emptyItem.setProperty(PropertyIndexedType, itemTypeConfiguration.IndexedType.Name);
			}

			return emptyItem;
		}
	}
}
