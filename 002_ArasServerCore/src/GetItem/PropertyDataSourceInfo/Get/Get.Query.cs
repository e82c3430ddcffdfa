/*
 * Finds, for each requested property name, the type ids stored for it by asking the item-type-ids
 * query for a SQL string and running that SQL. The non-empty first-column values of each result
 * set are collected into a dictionary keyed by property name, which is returned wrapped in a
 * Response.
 */
using System.Collections.Generic;
using System.Linq;
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Core.GetItem.PropertyDataSourceInfo.Get
{
    internal class Query : IQuery<Request, Response>
    {
        private readonly IDatabase _database;
        private readonly IQuery<ItemTypeIdsQuery.Get.Request, string> _getItemTypeIdsQueryStringBuilder;

        public Query(
            IDatabase database,
            IQuery<ItemTypeIdsQuery.Get.Request, string> itemTypeIdsQueryGetQuery)
        {
            _database = database;
            _getItemTypeIdsQueryStringBuilder = itemTypeIdsQueryGetQuery;
        }

        public Response Ask(Request request)
        {
            return new Response(GetPropertiesWithDataSource(request));
        }

        private Dictionary<string, List<string>> GetPropertiesWithDataSource(Request request)
        {
            // Capacity matches the name count; a repeated name simply overwrites the same key.
            var properties = new Dictionary<string, List<string>>(request.PropertyNamesWithoutDataSourceInfo.Count);
            foreach (string propertyName in request.PropertyNamesWithoutDataSourceInfo)
            {
                string sql = _getItemTypeIdsQueryStringBuilder.Ask(new ItemTypeIdsQuery.Get.Request(request.ItemTypeInfo, propertyName));
                List<string> typeIdsOfProperty = GetTypeIds(sql);
                // A property with no ids maps to null, not an empty list, so callers must check
                // each value for null.
                properties[propertyName] = typeIdsOfProperty.Any() ? typeIdsOfProperty : null;
            }

            return properties;
        }

        private List<string> GetTypeIds(string sql)
        {
            var result = new List<string>();

            // Rows are read forward until Eof; only column 0 is read, and null or empty values are
            // skipped.
            IInnovatorDataSet dataSet = _database.InnDatabase.ExecuteSelectCommand(sql, null);

            while (!dataSet.Eof)
            {
                var val = dataSet.GetValue<string>(0);

                if (!string.IsNullOrEmpty(val))
                {
                    result.Add(val);
                }

                dataSet.MoveNext();
            }

            return result;
        }
    }
}
