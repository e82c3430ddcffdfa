/*
 * Loads the values of the xProperties listed in the context for a batch of item ids, keyed by item
 * id. Each row read here holds an ID column, a value column per xProperty and a matching
 * $IS_DEFINED marker column.
 */
using System.Collections.Generic;
using System.Linq;
using Aras.Server.Core.AccessControl.Mandatory;
using Aras.Server.Core.AccessControl.Mandatory.Extensions;
using Aras.Server.Core.DBClasses;

namespace Aras.Server.Core.AccessControl.FetchPermissions.Mac.XProperty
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

            // Skips the database when there are no items or no xProperties, returning an empty
            // map.
            if (!queryContext.ItemIds.Any() || !queryContext.MetadataXProperties.Any())
            {
                return result;
            }

            var sqlQuery = _xPropertiesSqlGenerator.GetSqlQuery(queryContext);
            var resultRows = _database.InnDatabase.ExecuteSelectCommand(sqlQuery.Sql, sqlQuery.Parameters).Enumerate();

            foreach (var resultRow in resultRows)
            {
                var xProperties = new Dictionary<string, object>();

                foreach (var xProperty in queryContext.MetadataXProperties)
                {
                    // Any non-null marker, 0 included, adds the xProperty, so an undefined one is
                    // absent from the item's map rather than stored as null. Example: a null
                    // color$IS_DEFINED leaves no color key.
                    var isPropertyDefined = resultRow.GetValue<byte?>($"{xProperty.Name}$IS_DEFINED");
                    if (isPropertyDefined.HasValue)
                    {
                        // The value column is read as the .NET type matching the xProperty's data
                        // type and required flag.
                        var netType = NetTypeConverter.GetNetType(xProperty.DataType, xProperty.IsRequired);
                        xProperties.Add(xProperty.Name, resultRow.GetValueOfType(xProperty.Name, netType));
                    }
                }

                var itemId = resultRow.GetValue<string>("ID");
                result.Add(itemId, xProperties);
            }

            return result;
        }
    }
}
