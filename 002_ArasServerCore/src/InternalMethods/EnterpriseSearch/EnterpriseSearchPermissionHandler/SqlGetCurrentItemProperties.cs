/*
 * Reads chosen property columns of items of one item type and returns them as a read-only map from
 * item ID to that item's property values. Ask builds the SELECT from the property names and the
 * item type's table, filters by the ID list through a GenerateTableOfIDs parameter when the list
 * is not empty, and ExecuteQuery runs it and hands each row to the item properties collector.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text;
using Aras.Server.Core.AccessControl.Mandatory.Queries;
using Aras.Server.Core.DBClasses;
using Aras.Server.Core.EnterpriseSearch;

namespace Aras.Server.Core.InternalMethods.EnterpriseSearch.EnterpriseSearchPermissionHandler
{
    internal class MacCurrentItemPropertiesQuery : IQuery<MacCurrentItemPropertiesQueryContext, IReadOnlyDictionary<string, IReadOnlyDictionary<string, object>>>
    {
        private readonly IDatabase _database;
        private readonly IItemPropertiesCollector _itemPropertiesCollector;

        public MacCurrentItemPropertiesQuery(IDatabase database, IItemPropertiesCollector itemPropertiesCollector)
        {
            _database = database;
            _itemPropertiesCollector = itemPropertiesCollector;
        }

        public IReadOnlyDictionary<string, IReadOnlyDictionary<string, object>> Ask(MacCurrentItemPropertiesQueryContext queryContext)
        {
            var currentItemPropertiesColumnNames = BaseRevertedSecuredFunctionSqlBuilder.ConvertToSqlWithOutputPrefix(queryContext.CurrentItemProperties.Keys, _database.InnDatabase.QuoteName);

            var sql = new StringBuilder();

            sql.AppendLine("SELECT ID " + currentItemPropertiesColumnNames);
            sql.AppendLine("FROM " + _database.InnDatabase.GetTableName(queryContext.ItemType));

            // With an empty ID list no WHERE clause is added and every row of the table is read;
            // the @itemIds parameter is still passed.
            if (queryContext.IdList.Any())
            {
                sql.Append("WHERE [ID] IN (SELECT id FROM GenerateTableOfIDs(@itemIds))");
            }

            var currentItemProps = new ReadOnlyDictionary<string, IReadOnlyDictionary<string, object>>(ExecuteQuery(sql.ToString(), queryContext.CurrentItemProperties, queryContext.IdList));

            return currentItemProps;
        }

        private IDictionary<string, IReadOnlyDictionary<string, object>> ExecuteQuery(string sql, IReadOnlyDictionary<string, Type> currentItemProperties, IEnumerable<string> idList)
        {
            var result = new Dictionary<string, IReadOnlyDictionary<string, object>>();

            // IDs are sent as one comma-joined string, so a, b and c become "a,b,c".
            InnovatorDBCommandParameterCollection parameters = new InnovatorDBCommandParameterCollection
            {
                {"@itemIds", InnovatorDataType.filter_list_, string.Join(",", idList.ToList())}
            };

            var resultDataSets = _database.InnDatabase.ExecuteSelectCommand(sql, parameters).Enumerate();

            foreach (var resultDataSet in resultDataSets)
            {
                var id = resultDataSet.GetValue<string>("ID");

                // If an ID comes back in several rows, only the first row's properties are kept.
                if (!result.ContainsKey(id))
                {
                    result.Add(id, _itemPropertiesCollector.CollectItemProperties(currentItemProperties, resultDataSet));
                }
            }

            return result;
        }
    }

    /// <summary>
    /// Input for the query: property names with their .NET types, the item type whose table is
    /// read, and the IDs to filter by.
    /// </summary>
    internal class MacCurrentItemPropertiesQueryContext
    {
        public IReadOnlyDictionary<string, Type> CurrentItemProperties { get; }

        public ItemTypeInfo ItemType { get; }

        public IEnumerable<string> IdList { get; }

        public MacCurrentItemPropertiesQueryContext(
            IReadOnlyDictionary<string, Type> currentItemProperties,
            ItemTypeInfo itemType,
            IEnumerable<string> idList)
        {
            CurrentItemProperties = currentItemProperties;
            ItemType = itemType;
            IdList = idList;
        }
    }
}
