/*
 * For each property name in the request, asks an injected builder for a SQL string that selects
 * item type ids, runs that SQL, and maps the property name to the non-empty ids read back, or to
 * null when none are found. Query.Ask wraps the resulting dictionary in a Response; Request and
 * Response only carry values.
 */
using System.Collections.Generic;
using System.Linq;
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Core.GetItem.QueryDataInfo.PropertyDataSourceInfo.Get
{
    internal class Query: IQuery<Request, Response>
    {
        private readonly IDatabase _database;
        private readonly IQuery<ItemTypeIdsQuery.Get.Request, string> _getItemTypeIdsQueryStringBuilder;

        public Query(
                IDatabase database,
                IQuery<ItemTypeIdsQuery.Get.Request, string> itemTypeIdsQueryGetQuery
        )
        {
            _database = database;
            _getItemTypeIdsQueryStringBuilder = itemTypeIdsQueryGetQuery;
        }

        public Response Ask(Request request)
        {
            return new Response(GetPropertiesWithDataSource(request));
        }

        /// <summary>
        /// The dictionary is presized to the number of names. A name listed twice is queried twice,
        /// and the second result replaces the first.
        /// </summary>
        private Dictionary<string, List<string>> GetPropertiesWithDataSource(Request request)
        {
            Dictionary<string, List<string>> propertiesWithDataSourceInfo = new Dictionary<string, List<string>>
                (request.PropertyNamesWithoutDataSourceInfo.Count);

            foreach (string propName in request.PropertyNamesWithoutDataSourceInfo)
            {
                string getItemTypeIdsQueryString = _getItemTypeIdsQueryStringBuilder.Ask(
                        new ItemTypeIdsQuery.Get.Request(request.ItemTypeInfo, propName)
                    );

                List<string> itemTypeIds = GetTypeIds(getItemTypeIdsQueryString);
                // Null, not an empty list, marks a property with no ids, so consumers of the
                // response must check for null.
                propertiesWithDataSourceInfo[propName] = itemTypeIds.Any() ? itemTypeIds : null;
            }

            return propertiesWithDataSourceInfo;
        }

        /// <summary>
        /// Reads only the first column of each row and drops null or empty values; duplicates are
        /// kept as the query returns them.
        /// </summary>
        private List<string> GetTypeIds(string sql)
        {
            List<string> typeIds = new List<string>();
            IInnovatorDataSet dataSet = _database.InnDatabase.ExecuteSelectCommand(sql, null);

            while (!dataSet.Eof)
            {
                string typeId = dataSet.GetValue<string>(0);
                if (!string.IsNullOrEmpty(typeId))
                {
                    typeIds.Add(typeId);
                }

                // MoveNext must run for skipped rows as well; otherwise Eof never becomes true and
                // the loop does not end.
                dataSet.MoveNext();
            }

            return typeIds;
        }
    }

    internal class Request
    {
        public ItemTypeInfo ItemTypeInfo { get; }
        public List<string> PropertyNamesWithoutDataSourceInfo { get; }

        public Request(ItemTypeInfo itemTypeInfo, List<string> propertyNamesWithoutDataSourceInfo)
        {
            ItemTypeInfo = itemTypeInfo;
            PropertyNamesWithoutDataSourceInfo = propertyNamesWithoutDataSourceInfo;
        }
    }

    internal class Response
    {
        public Dictionary<string, List<string>> PropertiesWithDataSourceInfo { get; }

        public Response(Dictionary<string, List<string>> propertiesWithDataSourceInfo)
        {
            PropertiesWithDataSourceInfo = propertiesWithDataSourceInfo;
        }
    }
}
