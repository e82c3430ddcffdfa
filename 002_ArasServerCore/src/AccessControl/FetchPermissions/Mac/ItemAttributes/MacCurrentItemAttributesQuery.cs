/*
 * Collects derived attribute values for a set of items. Each requested attribute runs its own SQL,
 * with all item ids passed as one comma-joined parameter, and its rows are grouped into per-item
 * value sets. The per-attribute results are then pivoted into a map from item id to attribute name
 * to a set of values, using ItemAttributeHashSetComparer so that case-variant strings collapse. An
 * item with no rows for an attribute still gets an empty set under that attribute name.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Aras.Server.Core.AccessControl.Mandatory.Extensions;
using Aras.Server.Core.DBClasses;

namespace Aras.Server.Core.AccessControl.FetchPermissions.Mac.ItemAttributes;

internal class MacCurrentItemAttributesQuery : IQuery<MacCurrentItemAttributesQueryContext, IReadOnlyDictionary<string, IReadOnlyDictionary<string, object>>>
{
    private readonly IDatabase _database;

    public MacCurrentItemAttributesQuery(IDatabase database)
    {
        _database = database;
    }

    public IReadOnlyDictionary<string, IReadOnlyDictionary<string, object>> Ask(MacCurrentItemAttributesQueryContext queryContext)
    {
        if (queryContext == null)
        {
            throw new System.ArgumentNullException(nameof(queryContext));
        }

        var attributesToCollect = queryContext.AttributesToCollect;

        // With no attributes there is nothing to query, so an empty map is returned rather than
        // one entry per item.
        if (!attributesToCollect.Any())
        {
            return new ReadOnlyDictionary<string, IReadOnlyDictionary<string, object>>(new Dictionary<string, IReadOnlyDictionary<string, object>>());
        }

        // ToList runs each attribute query once before merging. A lazy Select would re-run every
        // query on each pass of MergeResults' per-item loop.
        return MergeResults(attributesToCollect
            .Select(attributesToCollect => ExecuteQuery(attributesToCollect.Key, attributesToCollect.Value, queryContext.ItemIdList))
            .ToList(), queryContext.ItemIdList);
    }

    /// <summary>
    /// Pivots from attribute-major to item-major. Only ids in itemsId appear in the result, and
    /// each gets exactly one key per attribute result.
    /// </summary>
    private static IReadOnlyDictionary<string, IReadOnlyDictionary<string, object>> MergeResults(IList<ItemAttributeValues> itemAttributeValues, IEnumerable<string> itemsId)
    {
        var result = new Dictionary<string, Dictionary<string, object>>();
        foreach (var itemId in itemsId)
        {
            foreach (var itemAttributeValue in itemAttributeValues)
            {
                // Copies the item's values into a set using ItemAttributeHashSetComparer, so "ABC"
                // and "abc" returned by the same query become one value.
                var value = itemAttributeValue.ItemValuesCollection.ContainsKey(itemId)
                ? itemAttributeValue.ItemValuesCollection[itemId].ToHashSet(new ItemAttributeHashSetComparer()) 
                : new HashSet<object>();
                // The first attribute creates the item's inner map; later attributes are added to
                // that existing map.
                if (result.TryGetValue(itemId, out var attributeNameValue))
                {
                    attributeNameValue.Add(itemAttributeValue.AttributeName, value);
                    continue;
                }

                result.Add(itemId, new() { { itemAttributeValue.AttributeName, value } });
            }
        }

        // Exposes each inner dictionary through the read-only interface; the instances are the
        // same ones built above.
        return result.ToDictionary(x => x.Key, x => x.Value as IReadOnlyDictionary<string, object>);
    }

    /// <summary>
    /// Runs one attribute's SQL for all items at once. Each row supplies an item id in the
    /// "$itemId$" column and a value in the attribute's selected property column, and an item may
    /// have several rows.
    /// </summary>
    private ItemAttributeValues ExecuteQuery(string derivedAttributeName, MacDerivedAttributeInfo derivedAttributeInfo, IEnumerable<string> itemsId)
    {
        var itemValuesCollection = new Dictionary<string, ISet<object>>();

        // All ids travel in a single string parameter; for example, three ids give "id1,id2,id3".
        var parameters = new InnovatorDBCommandParameterCollection()
        {
            { "@itemIds", InnovatorDataType.string_, string.Join(",", itemsId) },
        };
        var innovatorDataSet = _database.InnDatabase.ExecuteSelectCommand(derivedAttributeInfo.Sql, parameters);

        foreach (var item in innovatorDataSet.Enumerate())
        {
            var itemId = (string)item["$itemId$"];
            // The value is read from the selected property column and converted to the attribute's
            // declared property type.
            var hashSetValue = item.GetValueOfType(derivedAttributeInfo.SelectedProperty, derivedAttributeInfo.PropertyType);

            // This set uses the default comparer, so case folding happens only later, in
            // MergeResults.
            if (itemValuesCollection.TryGetValue(itemId, out var queryResult))
            {
                queryResult.Add(hashSetValue);
                continue;
            }

            itemValuesCollection.Add(itemId, new HashSet<object> { hashSetValue });
        }

        return new ItemAttributeValues(derivedAttributeName, itemValuesCollection);
    }

    /// <summary>
    /// Pairs one attribute name with the value sets its query returned, keyed by item id.
    /// </summary>
    private readonly struct ItemAttributeValues
    {
        public string AttributeName { get; }
        public IDictionary<string, ISet<object>> ItemValuesCollection { get; }

        public ItemAttributeValues(string attributeName, IDictionary<string, ISet<object>> itemValuesCollection)
        {
            AttributeName = attributeName;
            ItemValuesCollection = itemValuesCollection;
        }
    }
}
