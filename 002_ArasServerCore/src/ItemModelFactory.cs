/*
 * Builds the ItemModel that analyzers work on, pairing the item XML with a database model of its
 * item type's properties. The item type comes from the item's own type or typeId attribute.
 * Failing both, it comes from the data source of the property that holds the item inside an
 * ancestor Item, and that ancestor is resolved the same way recursively. When no type can be
 * resolved, the model gets ItemDatabaseModel.Empty.
 */
using Aras.Server.Core.ItemAnalysis;
using Aras.Server.ItemAnalysis;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;

namespace Aras.Server.Core
{
    internal class ItemModelFactory
    {
        private readonly ICacheItemType _cacheItemType;
        private readonly ICacheProperties _cacheProperties;
        private readonly IXProperties _xProperties;

        public ItemModelFactory(ICacheItemType cacheItemType, ICacheProperties cacheProperties, IXProperties xProperties)
        {
            _cacheItemType = cacheItemType;
            _cacheProperties = cacheProperties;
            _xProperties = xProperties;
        }

        public ItemModel CreateItemModel(XmlElement item)
        {
            ItemTypeInfo itemTypeInfo = GetItemTypeInfo(item);
            // Empty is also used when criteria exist but TryGetItemType yields null.
            ItemDatabaseModel itemDatabaseModel = itemTypeInfo != null
                ? CreateItemDatabaseModel(itemTypeInfo)
                : ItemDatabaseModel.Empty;

            return new ItemModel(item, itemDatabaseModel);
        }

        private ItemTypeInfo GetItemTypeInfo(XmlElement item)
        {
            GetItemTypeInfoCriteria criteria = FindCriteria(item);
            if (criteria == null)
            {
                return null;
            }

            return _cacheItemType.TryGetItemType(criteria.Type, criteria.Value);
        }

        private ItemDatabaseModel CreateItemDatabaseModel(ItemTypeInfo itemTypeInfo)
        {
            PropertiesList properties = itemTypeInfo.GetProperties(_cacheProperties);
            ICollection<PropertyInfo> xProperties = _xProperties.GetAllowedXProperties(itemTypeInfo.Id, true);
            // Regular properties come first, then the allowed xProperties for the type id, and
            // each is mapped to a PropertyDatabaseModel in that order.
            IEnumerable<PropertyInfo> propertiesIncludingXProperties = properties.Concat(xProperties);
            string instanceData = itemTypeInfo.InstanceData;
            List<PropertyDatabaseModel> propertiesModels = propertiesIncludingXProperties
                .Select(PropertyDatabaseModelMapper.Map)
                .ToList();
            
            return new ItemDatabaseModel(instanceData, propertiesModels);
        }

        private GetItemTypeInfoCriteria FindCriteria(XmlElement item)
        {
            return GetCriteriaFromItemAttributes(item)
                ?? GetCriteriaFromItemAncestors(item);
        }

        private static GetItemTypeInfoCriteria GetCriteriaFromItemAttributes(XmlElement item)
        {
            return GetItemTypeInfoCriteria.For(item);
        }

        private GetItemTypeInfoCriteria GetCriteriaFromItemAncestors(XmlElement item)
        {
            XmlElement parentPropertyNode = item.ParentNode as XmlElement;
            // ancestor::Item[1] selects the nearest enclosing Item, while the direct parent
            // element is taken as the property that holds this item.
            XmlElement parentItemNode = item.SelectSingleNode("ancestor::Item[1]") as XmlElement;
            if (parentPropertyNode == null || parentItemNode == null)
            {
                return null;
            }

            // Recursion climbs one Item per step. It stops at the first ancestor with a type or
            // typeId attribute, or gives null at the root.
            GetItemTypeInfoCriteria parentCriteria = FindCriteria(parentItemNode);
            if (parentCriteria == null)
            {
                return null;
            }

            // Example: in <Item type="Doc"><owner><Item/></owner></Item>, the inner Item has no
            // type. The "owner" property of Doc is looked up, and its DataSource becomes an Id
            // criteria for the inner item.
            return GetCriteriaFromParentCriteriaAndProperty(parentCriteria, parentPropertyNode);
        }

        private GetItemTypeInfoCriteria GetCriteriaFromParentCriteriaAndProperty(GetItemTypeInfoCriteria parentCriteria, XmlElement parentPropertyNode)
        {
            ItemTypeInfo parentItemType = _cacheItemType.TryGetItemType(parentCriteria.Type, parentCriteria.Value);
            if (parentItemType == null)
            {
                return null;
            }

            PropertyInfo parentProperty = parentItemType.GetProperties(_cacheProperties)
                .FirstOrDefault(p => !p.IsTranslation && p.Name == parentPropertyNode.LocalName);

            // A property without a data source cannot name a type, so resolution gives up here.
            if (parentProperty == null || parentProperty.DataSource == null)
            {
                return null;
            }

            return new GetItemTypeInfoCriteria(CriteriaType.Id, parentProperty.DataSource);
        }

        private class GetItemTypeInfoCriteria
        {
            public CriteriaType Type { get; }
            public string Value { get; }

            public GetItemTypeInfoCriteria(CriteriaType type, string value)
            {
                Type = type;
                Value = value;
            }

            public static GetItemTypeInfoCriteria For(XmlElement item)
            {
                // The type name is checked first, so typeId is ignored when both attributes are
                // set.
                string type = item.GetAttribute("type");
                if (!string.IsNullOrEmpty(type))
                {
                    return new GetItemTypeInfoCriteria(CriteriaType.Name, type);
                }

                string typeId = item.GetAttribute("typeId");
                if (!string.IsNullOrEmpty(typeId))
                {
                    return new GetItemTypeInfoCriteria(CriteriaType.Id, typeId);
                }

                return null;
            }
        }
    }
}
