/*
 * Reads derived attribute values for a batch of items. Each entry in AttributesToCollect runs its
 * own SQL with the item IDs as the @itemIds filter list. ExecuteQuery gathers one attribute's
 * values per item, and GetValue converts each column to the attribute's CLR type. MergeResults
 * lays the results out as item ID to attribute name to a case-insensitive set of values.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Aras.Server.Core.AccessControl.Mandatory.Queries;
using Aras.Server.Core.DBClasses;
using Aras.Server.Core.InternalMethods.EnterpriseSearch.EnterpriseSearchPermissionHandler.Mac.ItemAttributes;
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Core.InternalMethods.EnterpriseSearch.EnterpriseSearchPermissionHandler
{
    internal class MacCurrentItemAttributesQuery :
        IQuery<MacCurrentItemAttributesQueryContext, IReadOnlyDictionary<string, IReadOnlyDictionary<string, object>>>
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
                throw new ArgumentNullException(nameof(queryContext));
            }

            var attributesToCollect = queryContext.AttributesToCollect;

            // No attributes means no queries and an empty result, even when items were listed.
            if (!attributesToCollect.Any())
            {
                return new ReadOnlyDictionary<string, IReadOnlyDictionary<string, object>>(
                    new Dictionary<string, IReadOnlyDictionary<string, object>>());
            }

            return MergeResults(attributesToCollect.Select(d => ExecuteQuery(d.Key, d.Value, queryContext.ItemIdList)).ToList(), queryContext.ItemIdList);
        }

        /// <summary>
        /// Every ID in itemsId gets an entry, and every attribute appears under it, with an empty
        /// set when its query returned no rows for that item. A duplicate ID in itemsId makes Add
        /// throw ArgumentException, because the attribute name is already present.
        /// </summary>
        private static ReadOnlyDictionary<string, IReadOnlyDictionary<string, object>> MergeResults(IList<ItemAttributeValues> itemAttributeValues, IEnumerable<string> itemsId)
        {
            var resultDictionary = new Dictionary<string, IDictionary<string, object>>();
            foreach (var itemId in itemsId)
            {
                foreach (var itemAttributeValue in itemAttributeValues)
                {
                    // Copying into a set with ItemAttributeHashSetComparer collapses values that
                    // differ only in letter case, such as ABC and abc.
                    var resultHashSet = itemAttributeValue.ItemValuesCollection.ContainsKey(itemId) ? 
                        new HashSet<object>(itemAttributeValue.ItemValuesCollection[itemId], new ItemAttributeHashSetComparer()) : 
                        new HashSet<object>();
                    
                    if (resultDictionary.ContainsKey(itemId))
                    {
                        resultDictionary[itemId].Add(itemAttributeValue.AttributeName, resultHashSet);
                    }
                    else
                    {
                        resultDictionary.Add(
                            itemId, 
                            new Dictionary<string, object>
                            {
                                {itemAttributeValue.AttributeName, resultHashSet}
                            });
                    }
                }
            }
            
            return new ReadOnlyDictionary<string, IReadOnlyDictionary<string, object>>(
                resultDictionary.ToDictionary(
                    x => x.Key,
                    x => (IReadOnlyDictionary<string, object>) new ReadOnlyDictionary<string, object>(x.Value)));
        }

        /// <summary>
        /// The SQL must return a $itemId$ column and the column named by SelectedProperty. Rows for
        /// the same item collect into one set, so a repeated value counts once.
        /// </summary>
        private ItemAttributeValues ExecuteQuery(
            string derivedAttributeName,
            MacDerivedAttributeInfo derivedAttributeInfo,
            IEnumerable<string> itemsId)
        {
            Dictionary<string, ISet<object>> itemsValues = new Dictionary<string, ISet<object>>();
            InnovatorDBCommandParameterCollection commandParameters =
                new InnovatorDBCommandParameterCollection
                {
                    {"@itemIds", InnovatorDataType.filter_list_,
                        string.Join(",", itemsId.ToList())}
                };
            InnovatorDataSet set = _database.InnDatabase.ExecuteSelectCommand(
                derivedAttributeInfo.Sql,
                commandParameters);

            foreach (var resultDataSet in set.Enumerate())
            {
                var itemId = (string) resultDataSet["$itemId$"];
                var value = GetValue(resultDataSet, derivedAttributeInfo.SelectedProperty, derivedAttributeInfo.PropertyType);
                if (value is DateTime origValue)
                {
                    // Marks the value as UTC without shifting it, so 10:00 stays 10:00 with Kind
                    // set to Utc.
                    value = DateTime.SpecifyKind(origValue, DateTimeKind.Utc);
                }

                if (itemsValues.ContainsKey(itemId))
                {
                    itemsValues[itemId].Add(value);
                }
                else
                {
                    itemsValues.Add(itemId, new HashSet<object> { value });
                }
            }
            
            return new ItemAttributeValues(derivedAttributeName, itemsValues);
        }
        
        private static object GetValue(IInnovatorDataSet resultDataSet, string propName, Type type)
        {
            if (type == typeof(bool))
            {
                // Booleans are read as text with a default of 0, so only the string 1 yields true
                // and a missing value yields false.
                return (string) resultDataSet[propName, "0"] == "1";
            }
            
            // For other types, the generic GetValue<T>(string) is bound to the attribute's type at
            // run time and invoked on the row.
            var method = typeof(IInnovatorDataSet)
                .GetMethod(nameof(resultDataSet.GetValue), new[] {typeof(string)})
                ?.MakeGenericMethod(type);
            
            return method.Invoke(resultDataSet, new object[] {propName});
        }

        /// <summary>
        /// Pairs an attribute name with the item ID to values map returned by one ExecuteQuery
        /// call.
        /// </summary>
        private readonly struct ItemAttributeValues
        {
            public string AttributeName { get; }
            public IDictionary<string, ISet<object>> ItemValuesCollection { get; }

            public ItemAttributeValues(string attributeName, IDictionary<string, ISet<object>> itemValuesCollection)
            {
                this.AttributeName = attributeName;
                this.ItemValuesCollection = itemValuesCollection;
            }
        }
    }
}
