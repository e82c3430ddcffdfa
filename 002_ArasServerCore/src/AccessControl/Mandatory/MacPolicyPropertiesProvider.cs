/*
 * Builds one flat list of property models for a query item from three cached sources, in this
 * order: the item type's own properties, its allowed xProperties, then the item attributes. Every
 * entry carries the query item's RefId. Only the xProperty entries are flagged as xProperties;
 * property and attribute entries are not. An attribute entry uses its name as its label, and its
 * data type goes through the same converter as property data types.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Aras.QueryBuilder.DataModel;

namespace Aras.Server.Core.AccessControl.Mandatory
{
    /// <summary>
    /// Offers to mandatory access policy conditions the properties of a query item's item type
    /// (translations left out), its allowed xProperties and the item attributes defined on it.
    /// Data types are checked later by the validators, so no property is left out for its type.
    /// </summary>
    internal sealed class MacPolicyPropertiesProvider : IPropertiesProvider
    {
        private readonly ICacheProperties _cacheProperties;
        private readonly IXProperties _xProperties;
        private readonly ICachePermissions _cachePermissions;

        public MacPolicyPropertiesProvider(ICacheProperties cacheProperties, IXProperties xProperties, ICachePermissions cachePermissions)
        {
            _cacheProperties = cacheProperties;
            _xProperties = xProperties;
            _cachePermissions = cachePermissions;
        }

        public IReadOnlyCollection<QueryItemPropertyModel> GetAvailableProperties(QueryItemModel queryItemModel)
        {
            var result = new List<QueryItemPropertyModel>();
            // A null query item or an empty item type id gives an empty list, and no cache is
            // read.
            if (string.IsNullOrEmpty(queryItemModel?.ItemTypeId))
            {
                return result;
            }

            var itemTypeId = queryItemModel.ItemTypeId;
            result.AddRange(_cacheProperties.GetPropertiesList(itemTypeId)
                .Where(property => !property.IsTranslation)
                .Select(property => Map(property, false, queryItemModel.RefId)));
            result.AddRange(_xProperties.GetAllowedXProperties(itemTypeId)
                .Where(property => !property.IsTranslation)
                .Select(property => Map(property, true, queryItemModel.RefId)));
            // An attribute is offered when any of its definitions is defined on this item type,
            // with ids compared ignoring case. The filter runs over attributes, not definitions,
            // so an attribute with two matching definitions is still listed once.
            result.AddRange(_cachePermissions.GetItemAttributes()
                .Where(attribute => attribute.AttributeDefinitions.Any(definition => string.Equals(definition.DefinedOnItemTypeId, itemTypeId, StringComparison.OrdinalIgnoreCase)))
                .Select(attribute => new QueryItemPropertyModel(attribute.Id, attribute.Name, attribute.Name, DataTypesConverter.InnDataTypesToString(attribute.Type), false, attribute.Id, queryItemModel.RefId)));

            return result;
        }

        private static QueryItemPropertyModel Map(PropertyInfo property, bool isXProperty, string queryItemRefId)
        {
            // An empty label falls back to the name; for example, a property named "state" with no
            // label is offered with the label "state".
            return new QueryItemPropertyModel(property.Id, property.Name, string.IsNullOrEmpty(property.Label) ? property.Name : property.Label,
                DataTypesConverter.InnDataTypesToString(property.DataType), isXProperty, property.Id, queryItemRefId);
        }
    }
}
