/*
 * Reads the current values of selected properties for items of one item type from the database,
 * keyed by item id. Ask builds a SELECT of the id column under an alias plus each quoted property
 * name from the item type's table, filtered by the context's id list when it has entries.
 * ExecuteQuery runs that SQL and turns each row into a read-only map of property name to value,
 * converted to the type the context gives for that property.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Collections.ObjectModel;
using Aras.Server.Core.AccessControl.Mandatory.Extensions;
using Aras.Server.Core.AccessControl.Mandatory.Queries;
using Aras.Server.Core.DBClasses;

namespace Aras.Server.Core.InternalMethods.EnterpriseSearch.EnterpriseSearchPermissionHandler.Mac.ItemProperties
{
    internal class MacCurrentItemPropertiesQuery : IQuery<MacCurrentItemPropertiesQueryContext,
        IReadOnlyDictionary<string, IReadOnlyDictionary<string, object>>>
    {
        private readonly IDatabase _database;

        /// <summary>
        /// Alias for the id column; the SELECT writes it and each row is read back by it, so both
        /// uses must match.
        /// </summary>
        private const string EscapedIdAliasName = "$ID";

        public MacCurrentItemPropertiesQuery(IDatabase database)
        {
            _database = database;
        }

        public IReadOnlyDictionary<string, IReadOnlyDictionary<string, object>> Ask(MacCurrentItemPropertiesQueryContext queryContext)
        {
            var properties = queryContext.CurrentItemProperties.Keys;
            // Leading separator lets the list follow the ID column directly, e.g. properties a and
            // b give ", " then quoted a, ", ", quoted b.
            var propertyNamesAsCommaSeparatedList =
                ", " + string.Join(", ", properties.Select(_database.InnDatabase.QuoteName));

            var queryBuilder = new StringBuilder();
            queryBuilder.AppendLine($"SELECT ID '{EscapedIdAliasName}'{propertyNamesAsCommaSeparatedList}");
            queryBuilder.AppendLine($"FROM {_database.InnDatabase.GetTableName(queryContext.ItemType)}");
            // With an empty id list no WHERE clause is added, so every row of the table is read.
            if (queryContext.IdList.Any())
            {
                queryBuilder.Append($"WHERE [ID] IN (SELECT id FROM GenerateTableOfIDs(@itemIds))");
            }

            return new ReadOnlyDictionary<string, IReadOnlyDictionary<string, object>>(
                ExecuteQuery(
                    sql: queryBuilder.ToString(),
                    currentItemProperties: queryContext.CurrentItemProperties,
                    idList: queryContext.IdList));
        }

        private IDictionary<string, IReadOnlyDictionary<string, object>> ExecuteQuery(
            string sql,
            IReadOnlyDictionary<string, Type> currentItemProperties,
            IEnumerable<string> idList)
        {
            var result = new Dictionary<string, IReadOnlyDictionary<string, object>>();

            var sqlCommandParameters = new InnovatorDBCommandParameterCollection
            {
                {"@itemIds", InnovatorDataType.filter_list_, string.Join(",", idList.ToList())}
            };

            foreach (var row in _database.InnDatabase.ExecuteSelectCommand(sql, sqlCommandParameters).Enumerate())
            {
                var recordId = row.GetValue<string>(EscapedIdAliasName);

                // Only the first row per id is kept, so Add below never meets a duplicate key.
                if (result.ContainsKey(recordId))
                {
                    continue;
                }

                var recordPropertyValues = new Dictionary<string, object>();
                foreach (var propertyNameAndValueType in currentItemProperties)
                {
                    var propertyName = propertyNameAndValueType.Key;
                    var propertyValueType = propertyNameAndValueType.Value;

                    // Each value is converted to the type mapped to that property in the context.
                    var propertyValue = row.GetValueOfType(propertyName, propertyValueType);
                    recordPropertyValues.Add(propertyName, propertyValue);
                }

                result.Add(recordId, new ReadOnlyDictionary<string, object>(recordPropertyValues));
            }

            return result;
        }
    }
}
