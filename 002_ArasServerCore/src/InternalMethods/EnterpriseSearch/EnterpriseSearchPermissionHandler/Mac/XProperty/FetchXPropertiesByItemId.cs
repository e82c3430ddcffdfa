/*
 * Loads x-property values for a batch of items with one SQL select and returns them keyed by item
 * ID. The SQL comes from the injected generator. For each row, only x-properties whose
 * "$IS_DEFINED" column is non-null are added, each converted to the .NET type given by its data
 * type and required flag. When either the item IDs or the x-properties are empty, it returns an
 * empty dictionary without querying the database.
 */
using Aras.Server.Core.AccessControl.Mandatory;
using Aras.Server.Core.AccessControl.Mandatory.Extensions;
using Aras.Server.Core.AccessControl.Mandatory.Queries;
using Aras.Server.Core.DBClasses;
using System.Collections.Generic;
using System.Linq;

namespace Aras.Server.Core.InternalMethods.EnterpriseSearch.EnterpriseSearchPermissionHandler.Mac.XProperty
{
  internal class FetchXPropertiesByItemId : IQuery<XPropertiesByItemIdQueryContext, IDictionary<string, IReadOnlyDictionary<string, object>>>
  {
    private readonly IXPropertiesSqlGenerator _xPropertiesSqlGenerator;
    private readonly IDatabase _database;

    public FetchXPropertiesByItemId(IXPropertiesSqlGenerator xPropertiesSqlGenerator, IDatabase database)
    {
      _xPropertiesSqlGenerator = xPropertiesSqlGenerator;
      _database = database;
    }

    public IDictionary<string, IReadOnlyDictionary<string, object>> Ask(XPropertiesByItemIdQueryContext queryContext)
    {
      var result = new Dictionary<string, IReadOnlyDictionary<string, object>>();

      if (!queryContext.ItemIds.Any() || !queryContext.MetadataXProperties.Any())
      {
        return result;
      }

      SqlQuery sqlQuery = _xPropertiesSqlGenerator.GetSqlQuery(queryContext);

      var queryResult = _database.InnDatabase.ExecuteSelectCommand(sqlQuery.Sql, sqlQuery.Parameters);

      foreach (var innovatorDataSet in queryResult.Enumerate())
      {
        var xProperties = new Dictionary<string, object>();

        foreach (var xProperty in queryContext.MetadataXProperties)
        {
          // An x-property whose flag is null is left out of the row's map, not stored with a null
          // value.
          if (innovatorDataSet.GetValue<byte?>(xProperty.Name + "$IS_DEFINED").HasValue)
          {
            var key = xProperty.Name;
            var netType = NetTypeConverter.GetNetType(xProperty.DataType, xProperty.IsRequired);
            var value = innovatorDataSet.GetValueOfType(key, netType);
            xProperties.Add(key, value);
          }
        }

        var itemId = innovatorDataSet.GetValue<string>("ID");
        // Add throws if two rows share an ID, so the SQL must return at most one row per item.
        // Items with no row get no entry.
        result.Add(itemId, xProperties);
      }
      
      return result;
    }
  }
}
