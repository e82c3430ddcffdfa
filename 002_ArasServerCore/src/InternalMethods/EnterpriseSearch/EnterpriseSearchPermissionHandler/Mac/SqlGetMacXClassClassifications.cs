/*
 * Runs the classification SQL from the generator and turns its rows into a map from item ID to a
 * read-only map of X-class ID to whether the item is classified by it. With no items or no
 * conditions it returns an empty map without touching the database, so callers must not index into
 * it in that case.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Aras.Server.Core.AccessControl.Mandatory;
using Aras.Server.Core.DBClasses;
using Aras.Server.Core.EnterpriseSearch;
using Aras.QueryBuilder;

namespace Aras.Server.Core.InternalMethods.EnterpriseSearch.EnterpriseSearchPermissionHandler.Mac
{
    internal interface IFetchXClassClassifications
    {
        IDictionary<string, IReadOnlyDictionary<string, bool>> FetchXClassClassificationsByItemId(IEnumerable<string> items, IReadOnlyCollection<MethodCallExpression> isClassifiedByClassMethodCallExpressions, ItemTypeInfo itemType);
    }

    internal class FetchXClassClassifications : IFetchXClassClassifications
    {
        private readonly IFetchXClassClassificationsSqlGenerator _fetchXClassClassificationsSqlGenerator;
        private readonly IDatabase _database;

        public FetchXClassClassifications(IFetchXClassClassificationsSqlGenerator fetchXClassClassificationsSqlGenerator, IDatabase database)
        {
            _database = database;
            _fetchXClassClassificationsSqlGenerator = fetchXClassClassificationsSqlGenerator;
        }

        public IDictionary<string, IReadOnlyDictionary<string, bool>> FetchXClassClassificationsByItemId(IEnumerable<string> items, IReadOnlyCollection<MethodCallExpression> isClassifiedByClassMethodCallExpressions, ItemTypeInfo itemType)
        {
            var result = new Dictionary<string, IReadOnlyDictionary<string, bool>>();

            if (!items.Any() || isClassifiedByClassMethodCallExpressions.Count == 0)
            {
                return result;
            }

            // xClassIds holds the distinct X-class IDs, which are exactly the aliases of the CASE
            // columns, so each row is read back by those names.
            var sqlQuery = _fetchXClassClassificationsSqlGenerator.GetSqlQuery(items, isClassifiedByClassMethodCallExpressions, itemType, out var xClassIds);

            var resultDataSets = _database.InnDatabase.ExecuteSelectCommand(sqlQuery).Enumerate();

            foreach (var resultDataSet in resultDataSets)
            {
                var id = resultDataSet.GetValue<string>("ID");
                var xClassClassificationByIdDict = new Dictionary<string, bool>();

                foreach (var xClassId in xClassIds)
                {
                    var isClassified = resultDataSet.GetValue<bool>(xClassId);
                    xClassClassificationByIdDict.Add(xClassId, isClassified);
                }

                // Each item ID may appear only once in the rows, since Add throws on a repeated
                // key; items the query does not return get no entry.
                result.Add(id, new ReadOnlyDictionary<string, bool>(xClassClassificationByIdDict));
            }

            return result;
        }
    }
}
