/*
 * Maps each origin item id to the ids of the source items it points at, by joining the origin
 * type's table to the source type's table on SOURCE_ID. Ask builds the SQL, optionally filtering
 * by origin ids, and returns one page of joined rows numbered in origin id order. ExecuteQuery
 * binds the parameters, runs the select and groups the rows.
 */
using Aras.Server.Core.AccessControl.Mandatory.Queries;
using Aras.Server.Core.DBClasses;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text;

namespace Aras.Server.Core.InternalMethods.EnterpriseSearch.EnterpriseSearchPermissionHandler
{
    internal class ItemsSourceTypeQuery : IQuery<ItemsSourceTypeQueryContext, IReadOnlyDictionary<string, ISet<string>>>
    {
        private readonly IDatabase _database;
        public ItemsSourceTypeQuery(IDatabase database)
        {
            _database = database;
        }

        public IReadOnlyDictionary<string, ISet<string>> Ask(ItemsSourceTypeQueryContext queryContext)
        {
            StringBuilder query = new StringBuilder();

            query.AppendLine($@"SELECT  *
			FROM( SELECT sourceItem.id sourceItemId, originItem.id originItemId, RN = ROW_NUMBER() OVER (ORDER BY originItem.id)
FROM innovator.{_database.InnDatabase.GetTableName(queryContext.SourceType)} sourceItem
INNER JOIN innovator.{_database.InnDatabase.GetTableName(queryContext.OriginType)}  originItem ON  originItem.SOURCE_ID = sourceItem.ID");
            

            // With an empty id list no filter is added, so every joined row can be paged. This
            // check must match the one in ExecuteQuery so that @itemIds is bound exactly when the
            // SQL uses it.
            if (queryContext.OriginIdList.Any())
            {
                query.AppendLine("WHERE originItem.[ID] IN (SELECT id FROM GenerateTableOfIDs(@itemIds))");
            }

            // Row numbers are assigned after filtering, and BETWEEN is inclusive. For example,
            // bounds 1 and 100 keep the first 100 joined rows, so one origin's links can be split
            // across pages.
            query.AppendLine($@") AS RowConstrainedResult
WHERE  [RN] BETWEEN @pageBeginNumber AND @pageEndNumber");

            return new ReadOnlyDictionary<string, ISet<string>>(ExecuteQuery(query.ToString(), queryContext.OriginIdList, queryContext.PageBeginNumber, queryContext.PageEndNumber));
        }

        private IDictionary<string, ISet<string>> ExecuteQuery(string sql, IEnumerable<string> originIdList, int? pageBeginNumber, int? pageEndNumber)
        {
            var result = new Dictionary<string, ISet<string>>();
            var query = new InnovatorDBCommandParameterCollection() 
            {
                {"@pageBeginNumber", InnovatorDataType.integer_,  pageBeginNumber },
                {"@pageEndNumber",  InnovatorDataType.integer_, pageEndNumber }
            };

            if (originIdList.Any())
            {
                // The ids go in as one comma-joined string, which GenerateTableOfIDs expands in
                // SQL.
                query.Add(new InnovatorDBCommandParameter("@itemIds", InnovatorDataType.filter_list_, String.Join(",", originIdList.ToList())));
            }

            var executeResult = _database.InnDatabase.ExecuteSelectCommand(sql, query);
            foreach (var row in executeResult.Enumerate())
            {
                var originItemId = row.GetValue<string>("originItemId");
                var sourceItemId = row.GetValue<string>("sourceItemId");
                // Rows for the same origin collect into one set, and repeated source ids collapse.
                if (!result.ContainsKey(originItemId))
                {
                    result.Add(originItemId, new HashSet<string>());
                }
                result[originItemId].Add(sourceItemId);
            }
            return result;
        }
    }
}
