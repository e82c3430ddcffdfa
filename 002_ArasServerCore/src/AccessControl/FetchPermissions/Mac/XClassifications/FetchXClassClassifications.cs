/*
 * Answers, for each item id, whether the item is classified by each requested xClass. A generator
 * builds one SQL query with a '1' or '0' column per distinct xClass name. Each returned row
 * becomes a map from xClass name to bool, keyed by the row's ID. An empty id list or an empty
 * expression list returns an empty map without touching the database.
 */
using System.Collections.Generic;
using System.Linq;
using Aras.QueryBuilder;
using Aras.Server.Core.DBClasses;

namespace Aras.Server.Core.AccessControl.FetchPermissions.Mac.XClassifications
{
    internal class FetchXClassClassifications :
        IQuery<XClassClassificationsByItemIdQueryContext, IDictionary<string, IReadOnlyDictionary<string, bool>>>
    {
        private readonly IFetchXClassClassificationsSqlGenerator _fetchXClassClassificationsSqlGenerator;
        private readonly IDatabase _database;

        public FetchXClassClassifications(
            IFetchXClassClassificationsSqlGenerator fetchXClassClassificationsSqlGenerator,
            IDatabase database)
        {
            _database = database;
            _fetchXClassClassificationsSqlGenerator = fetchXClassClassificationsSqlGenerator;
        }

        public IDictionary<string, IReadOnlyDictionary<string, bool>> Ask(XClassClassificationsByItemIdQueryContext context)
        {
            var macCurrentUsers = new Dictionary<string, IReadOnlyDictionary<string, bool>>();
            if (!context.ItemIds.Any() || !context.IsClassifiedByClassMethodCallExpressions.Any())
            {
                return macCurrentUsers;
            }

            var sqlQuery = _fetchXClassClassificationsSqlGenerator.GetSqlQuery(context);

            // Column names are the single constant argument of each expression. They are
            // deduplicated to match the generator, which emits one column per distinct name.
            var columnNames = context.IsClassifiedByClassMethodCallExpressions.Select(
                    x =>
                    {
                        var constant = x.Parameters.Single();

                        // A non-constant argument fails this cast with InvalidCastException, and
                        // more or fewer than one argument makes Single throw.
                        return ((Constant) constant).Value;
                    })
                .ToHashSet();

            var innovatorDataSet = _database.InnDatabase.ExecuteSelectCommand(sqlQuery.Sql, sqlQuery.Parameters);

            foreach (var innovatorItem in innovatorDataSet.Enumerate())
            {
                // The generator selects item.[ID], so the key is read from the column named ID.
                var userId = innovatorItem.GetValue<string>("ID");
                var result = new Dictionary<string, bool>(columnNames.Count);
                foreach (var xClassName in columnNames)
                {
                    // Reads the column aliased with this xClass name as a bool.
                    var isClassifiedByXClass = innovatorItem.GetValue<bool>(xClassName);
                    result.Add(xClassName, isClassifiedByXClass);
                }

                // Add throws if the same ID comes back in two rows.
                macCurrentUsers.Add(userId, result);
            }

            return macCurrentUsers;
        }
    }
}
