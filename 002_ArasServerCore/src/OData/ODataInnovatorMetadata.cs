/*
 * Answers metadata questions about item types for the OData layer: whether a type is versionable
 * or polymorphic, which properties, xproperties and relationships it has, and what type an
 * item-valued property points to. Lookups resolve the item type through the item type cache and
 * read properties, xproperties and relationship types from the other injected sources. Unknown
 * item type names are reported as ItemNotFoundException. Most name sets and the property
 * definition map are computed once per item type name and kept in dictionaries for the life of the
 * instance. The combined sets are built from the single ones and fill those caches on the way.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml;

namespace Aras.Server.Core.OData
{
    /// <summary>
    /// Provides a OData model
    /// </summary>
    class ODataInnovatorMetadata : IODataMetadata
    {
        /// <summary>
        /// Injected sources, set once in the constructor: allowed xproperties, item types by name
        /// or id, declared properties and relationship types.
        /// </summary>
        private readonly IXProperties _xProperties;
        private readonly ICacheItemType _cacheItemType;
        private readonly ICacheProperties _cacheProperties;
        private readonly ICacheRelationshipType _cacheRelationshipType;

        #region Hashsets/dictionaries for properties and relationships of itemtype

        /// <summary>
        /// Dictionary with item property names for itemtype names
        /// </summary>
        private readonly Dictionary<string, HashSet<string>> _itemPropertiesNames = new Dictionary<string, HashSet<string>>();

        /// <summary>
        /// Dictionary with property names for itemtype names
        /// </summary>
        private readonly Dictionary<string, HashSet<string>> _allPropertiesNames = new Dictionary<string, HashSet<string>>();

        /// <summary>
        /// Dictionary with xproperty names for itemtype names
        /// </summary>
        private readonly Dictionary<string, HashSet<string>> _allXPropertiesNames = new Dictionary<string, HashSet<string>>();

        /// <summary>
        /// Dictionary with all(properties and xproperties) property names for itemtype names
        /// </summary>
        private readonly Dictionary<string, HashSet<string>> _allAndXPropertiesNames = new Dictionary<string, HashSet<string>>();

        /// <summary>
        /// Dictionary with properties(property name to it's definition) for itemtype names
        /// </summary>
        private readonly Dictionary<string, IDictionary<string, InnovatorPropertyInfo>> _allProperties = new Dictionary<string, IDictionary<string, InnovatorPropertyInfo>>();

        /// <summary>
        /// Dictionary with item property and relationship names for itemtype names
        /// </summary>
        private readonly Dictionary<string, HashSet<string>> _itemPropertiesAndRelationshipsNames = new Dictionary<string, HashSet<string>>();

        /// <summary>
        /// Dictionary with relationship names for itemtype
        /// </summary>
        private readonly Dictionary<string, HashSet<string>> _relationshipsNames = new Dictionary<string, HashSet<string>>();
        #endregion
        public ODataInnovatorMetadata(ICacheItemType cacheItemType, ICacheProperties cacheProperties, ICacheRelationshipType cacheRelationshipType, IXProperties xProperties)
        {
            _cacheItemType = cacheItemType;
            _cacheProperties = cacheProperties;
            _cacheRelationshipType = cacheRelationshipType;
            _xProperties = xProperties;
        }

        /// <summary>
        /// Retrieves whether itemtype is versionable or not
        /// </summary>
        /// <param name="itemTypeName">Itemtype name</param>
        /// <returns>boolean value whether itemtype is versionable or not</returns>
        public bool IsItemTypeVersionable(string itemTypeName)
        {
            ItemTypeInfo itemTypeInfo = null;
            try
            {
                // Lookup by name; the cache's ItemTypeNotFoundException is rethrown as
                // ItemNotFoundException with the type name, as the other name-based lookups here
                // do.
                itemTypeInfo = _cacheItemType.GetItemType(CriteriaType.Name, itemTypeName);
            }
            catch(ItemTypeNotFoundException)
            {
                throw new ItemNotFoundException(string.Format(CultureInfo.InvariantCulture, "Item Type '{0}' not found", itemTypeName));
            }
            return itemTypeInfo.IsVersionable;
        }

        /// <summary>
        /// Gets Aras Innovator Item Type name for related item
        /// </summary>
        /// <param name="itemTypeName">Aras Innovator item type name for related item</param>
        /// <param name="propertyName">Name of property of item type</param>
        /// <returns>Item type name for related item or null, if property type is not an Item Type</returns>
        /// <exception cref="ItemNotFoundException">Item Type or property does not exist</exception>
        public string GetTypeOfRelatedItem(string itemTypeName, string propertyName)
        {
            // The id property is never treated as item-valued. This check is case-insensitive and
            // runs before the item type lookup, so it returns null even for an unknown item type.
            if (propertyName.Equals("id", StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }

            ItemTypeInfo itemType;
            try
            {
                itemType = _cacheItemType.GetItemType(CriteriaType.Name, itemTypeName);
            }
            catch (ItemTypeNotFoundException)
            {
                throw new ItemNotFoundException(string.Format(CultureInfo.InvariantCulture, "Item Type '{0}' not found", itemTypeName));
            }

            PropertyInfo propertyInfo;
            // Names starting with xp- (ordinal, case-sensitive) are searched among the allowed
            // xproperties by exact name; other names go to the property cache. A miss in either
            // gives the same message naming the property and the item type.
            if (propertyName.StartsWith("xp-", StringComparison.Ordinal))
            {
                propertyInfo = _xProperties.GetAllowedXProperties(itemType.Id, true).FirstOrDefault(x => x.Name.Equals(propertyName, StringComparison.Ordinal));
                if (propertyInfo == null)
                {
                    throw new ItemNotFoundException(string.Format(
                        CultureInfo.InvariantCulture,
                        "Property '{0}' of '{1}' itemtype not found",
                        propertyName,
                        itemTypeName));
                }
            }
            else
            {
                try
                {
                    propertyInfo = _cacheProperties.GetPropertyInfo(itemType.Id, propertyName);
                }
                catch (ItemNotFoundException)
                {
                    throw new ItemNotFoundException(string.Format(
                        CultureInfo.InvariantCulture,
                        "Property '{0}' of '{1}' itemtype not found",
                        propertyName,
                        itemTypeName));
                }
            }
            // Only item_-typed properties point at another item type: DataSource holds that type's
            // id, which is resolved to a name; any other data type yields null.
            if (propertyInfo.DataType == InnovatorDataType.item_)
            {
				return _cacheItemType.GetItemType(CriteriaType.Id, propertyInfo.DataSource).Name;
            }
            return null;
        }

        public string GetItemTypeNameById(string itemtypeId)
        {
            // Try-lookup by id; a null result becomes ItemNotFoundException naming the id.
            var result = _cacheItemType.TryGetItemType(CriteriaType.Id, itemtypeId);
            if (result == null)
            {
                throw new ItemNotFoundException(string.Format(CultureInfo.InvariantCulture, "Item Type with id '{0}' not found", itemtypeId));
            }
            return result.Name;
        }

        /// <summary>
        /// Determines if item type is polymorphic
        /// </summary>
        /// <param name="itemTypeName">Aras Innovator item type name</param>
        public bool IsPolymorphic(string itemTypeName)
        {
            // An unknown name throws rather than returning false; the result is true only for
            // ImplementationType.Polymorphic.
            var itemType = _cacheItemType.TryGetItemType(CriteriaType.Name, itemTypeName);
            if (itemType == null)
            {
                throw new ItemNotFoundException(string.Format(CultureInfo.InvariantCulture, "Item Type '{0}' not found", itemTypeName));
            }
			return itemType.ImplementationType == ImplementationType.Polymorphic;
        }

        /// <summary>
        /// Get item type relationships names
        /// </summary>
        /// <param name="itemTypeName">Aras Innovator item type name</param>
        public HashSet<string> GetRelationshipsNamesForItemType(string itemTypeName)
        {
            HashSet<string> propertyNames;
            if (_relationshipsNames.TryGetValue(itemTypeName, out propertyNames))
            {
                return propertyNames;
            }

            ItemTypeInfo itemType;
            try
            {
                itemType = _cacheItemType.GetItemType(CriteriaType.Name, itemTypeName);
            }
            catch(ItemTypeNotFoundException)
            {
                throw new ItemNotFoundException(string.Format(CultureInfo.InvariantCulture, "Item Type '{0}' not found", itemTypeName));
            }
            // The set holds the ItemTypeName of each relationship type returned for this item
            // type, so duplicates collapse into one entry.
            var relationshipsList = _cacheRelationshipType.GetRelTypesList(itemType.Id, false);
            var relTypePropNamesSet = relationshipsList.Select(x => x.ItemTypeName).ToHashSet();
            _relationshipsNames.Add(itemTypeName, relTypePropNamesSet);
            return relTypePropNamesSet;
        }

        /// <summary>
        /// Gets Aras Innovator Item Properties Names of itemtype
        /// </summary>
        public HashSet<string> GetItemPropertiesNamesForItemType(string itemTypeName)
        {
            HashSet<string> propertyNames;
            if (_itemPropertiesNames.TryGetValue(itemTypeName, out propertyNames))
            {
                return propertyNames;
            }
            ItemTypeInfo itemType;
            try
            {
                itemType = _cacheItemType.GetItemType(CriteriaType.Name, itemTypeName);
            }
            catch (ItemTypeNotFoundException)
            {
                throw new ItemNotFoundException(string.Format(CultureInfo.InvariantCulture, "Item Type '{0}' not found", itemTypeName));
            }

            // Item properties are those of data type item_ other than id, taken from both the
            // declared properties and the allowed xproperties. The id check here is exact and
            // case-sensitive. ToHashSet makes the union, so a name found in both sources appears
            // once.
            var processXproperties = _xProperties.GetAllowedXProperties(itemType.Id, true);
            var xProperties = processXproperties
                .Where(property => property.DataType == InnovatorDataType.item_ && !property.Name.Equals("id", StringComparison.Ordinal))
                .Select(x => x.Name)
                .ToArray();

            propertyNames = _cacheProperties.GetPropertiesList(itemType.Id)
                            .Where(property => property.DataType == InnovatorDataType.item_ && !property.Name.Equals("id", StringComparison.Ordinal))
                            .Select(x => x.Name)
                            .ToArray()
                            .Concat(xProperties)
                            .ToHashSet();
            // Stored only after the set is fully built, so a failed lookup caches nothing and the
            // next call tries again.
            _itemPropertiesNames.Add(itemTypeName, propertyNames);
            return propertyNames;
        }

        /// <summary>
        /// Gets Aras Innovator All Properties Names of itemtype
        /// </summary>
        public HashSet<string> GetPropertiesNamesForItemType(string itemTypeName)
        {
            HashSet<string> propertyNames;
            if (_allPropertiesNames.TryGetValue(itemTypeName, out propertyNames))
            {
                return propertyNames;
            }
            ItemTypeInfo itemType;
            try
            {
                itemType = _cacheItemType.GetItemType(CriteriaType.Name, itemTypeName);
            }
            catch (ItemTypeNotFoundException)
            {
                throw new ItemNotFoundException(string.Format(CultureInfo.InvariantCulture, "Item Type '{0}' not found", itemTypeName));
            }

			// Keeps only properties with no language code and drops md5_-typed ones; item-valued
			// properties stay in.
			propertyNames = _cacheProperties.GetPropertiesList(itemType.Id)
							.Where(x => string.IsNullOrEmpty(x.LangCode) && x.DataType != InnovatorDataType.md5_)
							.Select(x => x.Name)
							.ToHashSet();
			_allPropertiesNames.Add(itemTypeName, propertyNames);
            return propertyNames;
        }

        /// <summary>
        /// Gets Aras Innovator xProperties names of itemtype
        /// </summary>
        public HashSet<string> GetXPropertiesNamesForItemType(string itemTypeName)
        {
            HashSet<string> propertyNames;
            if (_allXPropertiesNames.TryGetValue(itemTypeName, out propertyNames))
            {
                return propertyNames;
            }
            ItemTypeInfo itemType;
            try
            {
                itemType = _cacheItemType.GetItemType(CriteriaType.Name, itemTypeName);
            }
            catch (ItemTypeNotFoundException)
            {
                throw new ItemNotFoundException(string.Format(CultureInfo.InvariantCulture, "Item Type '{0}' not found", itemTypeName));
            }

            // The same filter as for declared properties, applied to the allowed xproperties.
            propertyNames = _xProperties.GetAllowedXProperties(itemType.Id, true)
                            .Where(x => string.IsNullOrEmpty(x.LangCode) && x.DataType != InnovatorDataType.md5_)
                            .Select(x => x.Name)
                            .ToHashSet();
            _allXPropertiesNames.Add(itemTypeName, propertyNames);
            return propertyNames;
        }

        /// <summary>
        /// Gets Aras Innovator xProperties and properties names
        /// </summary>
        public HashSet<string> GetPropertiesAndXPropertiesNamesForItemType(string itemTypeName)
        {
            HashSet<string> propertyNames;
            if (_allAndXPropertiesNames.TryGetValue(itemTypeName, out propertyNames))
            {
                return propertyNames;
            }

            // Calling the two single-source methods fills their caches too: with properties {name,
            // owner} and xproperties {xp-color}, the cached set is {name, owner, xp-color}.
            propertyNames =
                GetPropertiesNamesForItemType(itemTypeName)
                .Concat(GetXPropertiesNamesForItemType(itemTypeName))
                .ToHashSet();

            _allAndXPropertiesNames.Add(itemTypeName, propertyNames);
            return propertyNames;
        }

        /// <summary>
        /// Gets Aras Innovator properties, xProperties and relationships names of itemtype
        /// </summary>
        public HashSet<string> GetAllPropertiesAndRelationshipsNamesForItemType(string itemTypeName)
        {
            // Not cached: each call builds a new set from the three cached sets, so changing it
            // leaves them untouched.
            return
                GetPropertiesNamesForItemType(itemTypeName)
                .Concat(GetXPropertiesNamesForItemType(itemTypeName))
                .Concat(GetRelationshipsNamesForItemType(itemTypeName))
                .ToHashSet();
        }

        /// <summary>
        /// Gets Aras Innovator All Properties of itemtype
        /// </summary>
        public IDictionary<string, InnovatorPropertyInfo> GetPropertiesForItemType(string itemTypeName)
        {
            IDictionary<string, InnovatorPropertyInfo> propertyNames;
            if (_allProperties.TryGetValue(itemTypeName, out propertyNames))
            {
                return propertyNames;
            }

            ItemTypeInfo itemType;
            try
            {
                itemType = _cacheItemType.GetItemType(CriteriaType.Name, itemTypeName);
            }
            catch (ItemTypeNotFoundException)
            {
                throw new ItemNotFoundException(string.Format(CultureInfo.InvariantCulture, "Item Type '{0}' not found", itemTypeName));
            }

            var xProperties = _xProperties.GetAllowedXProperties(itemType.Id, true);

			// Declared properties come first, then xproperties, under the same language-code and
			// md5_ filter as the name sets. The id property is reported as string_ whatever its
			// declared type, and other non-item types keep their own type. An item_ property
			// carries the name of its data source item type, or null when DataSource is empty.
			propertyNames = _cacheProperties.GetPropertiesList(itemType.Id)
                            .Concat(xProperties)
                            .Where(x => string.IsNullOrEmpty(x.LangCode) && x.DataType != InnovatorDataType.md5_)
                            .Select(x =>
                            {
                                if (!x.Name.Equals("id", StringComparison.OrdinalIgnoreCase))
                                {
									if (x.DataType != InnovatorDataType.item_)
									{
										return new InnovatorPropertyInfo(x.Name, x.DataType);
									}
									// GetItemTypeNameById throws for an unknown id, which stops
									// the whole build, so nothing is cached for this item type.
									var datasourceItemTypeName = !string.IsNullOrEmpty(x.DataSource) ? GetItemTypeNameById(x.DataSource) : null;
									return new InnovatorPropertyInfo(x.Name, x.DataType, datasourceItemTypeName);
                                }
                                return new InnovatorPropertyInfo(x.Name, InnovatorDataType.string_);
                            })
                            .ToDictionary(x => x.Name);
            _allProperties.Add(itemTypeName, propertyNames);
            return propertyNames;
        }

        /// <summary>
        /// Gets Aras Innovator item properties and relationships names
        /// </summary>
        public HashSet<string> GetItemPropertiesAndRelationshipsNamesForItemType(string itemTypeName)
        {
            HashSet<string> propertyNames;
            if (_itemPropertiesAndRelationshipsNames.TryGetValue(itemTypeName, out propertyNames))
            {
                return propertyNames;
            }

            // The union of item-valued property names and relationship names, built from the two
            // cached sets and then cached itself.
            propertyNames =
                GetItemPropertiesNamesForItemType(itemTypeName)
                .Concat(GetRelationshipsNamesForItemType(itemTypeName))
                .ToHashSet();

            _itemPropertiesAndRelationshipsNames.Add(itemTypeName, propertyNames);
            return propertyNames;
        }

        public string GetDisplayNameForRelationship(string relationshipName, XmlNode itemNode)
        {
            return relationshipName;
        }
    }
}
