/*
 * Null-tolerant wrapper over an Innovator Item that returns empty strings when no item is set, and
 * looks up property definitions of item types. Definitions are fetched from the server per item
 * type, together with all of its Property relationships, and kept in a static cache shared by
 * every adapter.
 */
using System.Collections.Generic;
using System.Globalization;
using Aras.IOM;

namespace Aras.TDF.Base
{
	internal class ItemDataAdapter {
		/// <summary>
		/// Keyed "type|property", so "MyType|title" maps to that type's Property item.
		/// </summary>
		internal readonly static IDictionary<string, Item> ItemTypePropertiesCache = new Dictionary<string, Item>();

		public Item Item { get; set; }

		public string ItemId => Item?.getID() ?? string.Empty;

		public string ItemType => Item?.getType() ?? string.Empty;

		public string ItemTypeId => Item?.getAttribute("typeId") ?? string.Empty;

		public ItemDataAdapter(Item item) {
			Item = item;
		}

		public ItemDataAdapter() : this(null) {}

		public string GetProperty(string propertyName, string defaultValue = "") {
			return Item?.getProperty(propertyName, defaultValue) ?? string.Empty;
		}

		public string GetPropertyAttribute(string propertyName, string attributeName, string defaultValue = "") {
			return Item?.getPropertyAttribute(propertyName, attributeName, defaultValue) ?? string.Empty;
		}
		
		public string GetPropertyInfo(string itemTypeName, string propertyName, string infoPropertyName) {
			// Reads infoPropertyName from the cached Property item; an unknown type or property
			// gives an empty string.
			return GetPropertyDescriptor(itemTypeName, propertyName)?.getProperty(infoPropertyName, string.Empty) ??
				   string.Empty;
		}

		public string GetPropertyInfo(string propertyName, string infoPropertyName) {
			return Item != null ? GetPropertyInfo(Item.getType(), propertyName, infoPropertyName) : string.Empty;
		}

		public Item GetItemTypeDescriptor(string itemTypeName = "") {
			// An empty name falls back to the wrapped item's type. The query still runs through
			// the wrapped item's Innovator, so Item must be set.
			if(string.IsNullOrEmpty(itemTypeName)) {
				itemTypeName = Item?.getType();
			}
			if(!string.IsNullOrEmpty(itemTypeName)) {
				// The type name is XML-escaped so that quotes or angle brackets cannot break the
				// AML.
				return Item
					.getInnovator()
					.applyAML(string.Format(CultureInfo.InvariantCulture, @"<AML>
						<Item type='ItemType' action='get'>
							<name>{0}</name>
							<Relationships>
								<Item type='Property'/>
							</Relationships>
						</Item>
					</AML>", System.Security.SecurityElement.Escape(itemTypeName)));
			}
			return null;
		}

		private Item GetPropertyDescriptor(string itemTypeName, string propertyName) {
			Item result = null;
			if (!string.IsNullOrEmpty(itemTypeName) && !string.IsNullOrEmpty(propertyName)) {
				string itemTypePropertyKey = string.Format(CultureInfo.InvariantCulture, "{0}|{1}", itemTypeName, propertyName);
				// On a miss, the whole type is loaded into the cache and looked up once more. A
				// property still not found returns null, and each later miss on it queries the
				// server again.
				if (!ItemTypePropertiesCache.TryGetValue(itemTypePropertyKey, out result)) {
					AddItemTypePropertiesInCache(itemTypeName);
					ItemTypePropertiesCache.TryGetValue(itemTypePropertyKey, out result);
				}
			}
			return result;
		}

		private void AddItemTypePropertiesInCache(string itemTypeName) {
			var itemTypeDescriptor = GetItemTypeDescriptor(itemTypeName);
			if(itemTypeDescriptor != null) {
				var properties = itemTypeDescriptor.getRelationships("Property");
				int propertiesCount = properties.getItemCount();
				for(int i = 0; i < propertiesCount; i++) {
					Item property = properties.getItemByIndex(i);
					string propertyName = property.getProperty("name");
					string key = string.Format(CultureInfo.InvariantCulture, "{0}|{1}", itemTypeName, propertyName);
					// Existing keys are kept, so reloading a type neither overwrites entries nor
					// throws on duplicates.
					if(!ItemTypePropertiesCache.ContainsKey(key)) {
						ItemTypePropertiesCache.Add(key, property);
					}
				}
			}
		}
	}
}
