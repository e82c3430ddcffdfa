/*
 * Reads the current values of chosen properties for items of one item type in a single SELECT. It
 * selects the item id under an escaped alias plus one quoted column per property, filtered by the
 * given ids when any are supplied. Each row becomes a map from property name to its value
 * converted to the requested type, keyed by item id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Aras.Server.Core.AccessControl.Mandatory.Extensions;
using Aras.Server.Core.DBClasses;

namespace Aras.Server.Core.AccessControl.FetchPermissions.Mac.ItemProperties;

internal class MacCurrentItemPropertiesQuery : IQuery<MacCurrentItemPropertiesQueryContext, IReadOnlyDictionary<string, IReadOnlyDictionary<string, object>>>
{
    private readonly IDatabase _database;
    private const string EscapedIdAliasName = "$ID"; // The $ prefix is made to avoid a collision with an existing property aliases.

    public MacCurrentItemPropertiesQuery(IDatabase database)
    {
        _database = database;
    }

    public IReadOnlyDictionary<string, IReadOnlyDictionary<string, object>> Ask(MacCurrentItemPropertiesQueryContext queryContext)
    {
        var itemProperties = queryContext.CurrentItemProperties.Keys;
        // Each property name is quoted by the database and preceded by a comma, because the id
        // column always comes first; for example, two properties give ", <quoted a>, <quoted b>".
        var propertyBlock = ", " + string.Join(", ", itemProperties.Select(_database.InnDatabase.QuoteName));
        var sbSql = new StringBuilder();
        sbSql.AppendWindowsLine($"SELECT ID '{EscapedIdAliasName}'{propertyBlock}");
        sbSql.AppendWindowsLine("FROM " + _database.InnDatabase.GetTableName(queryContext.ItemType));
        // An empty id list adds no WHERE clause, so every row of the item type's table is
        // returned.
        if (queryContext.IdList.Any())
        {
            // The filter reads the comma-joined @itemIds parameter that ExecuteQuery builds.
            sbSql.Append("WHERE [ID] IN (SELECT id FROM GenerateTableOfIDs(@itemIds))");
        }
        return ExecuteQuery(sbSql.ToString(), queryContext.CurrentItemProperties, queryContext.IdList);
    }

    private Dictionary<string, IReadOnlyDictionary<string, object>> ExecuteQuery(string sql, IReadOnlyDictionary<string, Type> currentItemProperties, IEnumerable<string> idList)
    {
        var query = new Dictionary<string, IReadOnlyDictionary<string, object>>();
        // For example, three ids give "id1,id2,id3". With no ids the string is empty, and the SQL
        // built in Ask does not reference it.
        var itemIdsCommaDelimited = string.Join(",", idList.ToList());
        var parameters = new InnovatorDBCommandParameterCollection()
        {
            { "@itemIds", InnovatorDataType.string_, itemIdsCommaDelimited },
        };
        var innovatorDataSet = _database.InnDatabase.ExecuteSelectCommand(sql, parameters);

        foreach (var item in innovatorDataSet.Enumerate())
        {
            var itemId = item.GetValue<string>(EscapedIdAliasName);
            // If the same id appears in several rows, only the first row's values are kept.
            if (!query.ContainsKey(itemId))
            {
                var aliasesValueResult = new Dictionary<string, object>(currentItemProperties.Count);
                foreach (var attribute in currentItemProperties)
                {
                    var attributeName = attribute.Key;
                    var attributeType = attribute.Value;
                    // Each value is read by property name and converted to the type mapped to that
                    // name in the context.
                    var hashSetValue = item.GetValueOfType(attributeName, attributeType);
                    aliasesValueResult.Add(attributeName, hashSetValue);
                }

                query.Add(itemId, aliasesValueResult);
            }
        }

        return query;
    }
}
