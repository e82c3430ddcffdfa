/*
 * Turns one data set row into a read-only map from property name to typed value.
 * CollectItemProperties groups the requested properties by CLR type and hands each group to
 * GetValues. GetValues reads the column named p_ plus the property name and converts it to that
 * type.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reflection;
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Core.InternalMethods.EnterpriseSearch
{
    internal class ItemPropertiesCollector : IItemPropertiesCollector
    {
        public IReadOnlyDictionary<string, object> CollectItemProperties(
            IEnumerable<KeyValuePair<string, Type>> itemProperties,
            IInnovatorDataSet dataSet)
        {
            IDictionary<string, object> itemPropertiesCollection = new Dictionary<string, object>();

            var propertiesAndResultDataSetPropertyNames = itemProperties;
            // Grouping lets GetValues build the generic reader once per type rather than once per
            // property.
            var groupedByType = propertiesAndResultDataSetPropertyNames.GroupBy(x => x.Value);
            foreach (var group in groupedByType)
            {
                var valuesWithFixedType = GetValues(
                    dataSet,
                    group.Key,
                    group.Select(x => new ItemPropertyNames(x.Key, "p_" + x.Key)));

                foreach (var itemPropertyValue in valuesWithFixedType)
                {
                    // A property name listed twice makes Add throw ArgumentException.
                    itemPropertiesCollection.Add(itemPropertyValue.Key, itemPropertyValue.Value);
                }
            }

            return new ReadOnlyDictionary<string, object>(itemPropertiesCollection);
        }

        internal static IEnumerable<KeyValuePair<string, object>> GetValues(
            IInnovatorDataSet dataSet,
            Type type,
            IEnumerable<ItemPropertyNames> itemPropertyNamesCollection)
        {
            var result = new List<KeyValuePair<string, object>>();
            // Booleans are read as text with a default of 0, so only 1 gives true. For example, a
            // missing p_is_current column gives false.
            if (type == typeof(bool))
            {
                foreach (var itemPropertyNames in itemPropertyNamesCollection)
                {
                    result.Add(new KeyValuePair<string, object>(
                        itemPropertyNames.PropertyName,
                        (string) dataSet[itemPropertyNames.DataSetPropertyName, "0"] == "1"));
                }

                return result;
            }

            // Binds IInnovatorDataSet.GetValue<T>(string) to the group's type, for example
            // GetValue<int>, and invokes it once per column.
            var methodInfo = typeof(IInnovatorDataSet)
                .GetMethod(nameof(dataSet.GetValue), new[] {typeof(string)})
                .MakeGenericMethod(type);
            foreach (var itemPropertyNames in itemPropertyNamesCollection)
            {
                object value = methodInfo
                    .Invoke(dataSet, new object[] {itemPropertyNames.DataSetPropertyName});

                // Marks dates as UTC without shifting their clock value.
                if (value is DateTime origValue)
                {
                    value = DateTime.SpecifyKind(origValue, DateTimeKind.Utc);
                }

                result.Add(new KeyValuePair<string, object>(itemPropertyNames.PropertyName, value));
            }

            return result;
        }
    }
}
