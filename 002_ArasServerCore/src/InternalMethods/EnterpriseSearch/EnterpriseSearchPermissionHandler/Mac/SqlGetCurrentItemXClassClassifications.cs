/*
 * Builds one SQL SELECT telling, for each given item ID, whether the item meets each distinct
 * IsClassifiedByXClass condition. Each condition is turned into SQL by a classification code
 * generator and wrapped in a CASE column of '1' or '0' aliased by its X-class ID; joins the
 * generators record in a shared context follow the FROM clause, and the ID list forms the WHERE
 * filter. The distinct X-class IDs return through the out parameter so the row reader knows which
 * columns to read.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Aras.Server.Core.AccessControl.Mandatory;
using Aras.Server.Core.AccessControl.RevertedSecuredFunctionSqlBuilder;
using Aras.Server.Core.EnterpriseSearch;
using Aras.QueryBuilder;

namespace Aras.Server.Core.InternalMethods.EnterpriseSearch.EnterpriseSearchPermissionHandler.Mac
{
    internal interface IFetchXClassClassificationsSqlGenerator
    {
        string GetSqlQuery(IEnumerable<string> items, IReadOnlyCollection<MethodCallExpression> isClassifiedByClassMethodCallExpressions, ItemTypeInfo itemType, out HashSet<string> xClassIds);
    }

    internal class FetchXClassClassificationsSqlGenerator : IFetchXClassClassificationsSqlGenerator
    {
        private const string ItemTable = "item";

        private readonly ICacheItemType _cacheItemType;
        private readonly ICacheXProperties _cacheXProperties;
        private readonly IDatabase _database;

        public FetchXClassClassificationsSqlGenerator(ICacheItemType cacheItemType, ICacheXProperties cacheXProperties, IDatabase database)
        {
            _cacheItemType = cacheItemType;
            _cacheXProperties = cacheXProperties;
            _database = database;
        }

        public string GetSqlQuery(IEnumerable<string> items, IReadOnlyCollection<MethodCallExpression> isClassifiedByClassMethodCallExpressions, ItemTypeInfo itemType, out HashSet<string> xClassIds)
        {
            // One context is shared by every generator call so their join statements collect in
            // one place and are emitted once below.
            var context = new MethodGeneratorContext(new HashSet<string>(), itemType, false);

            var columnStrings = new List<string>();
            xClassIds = new HashSet<string>();
            foreach (var methodCallExpression in isClassifiedByClassMethodCallExpressions)
            {
                // Each condition must carry exactly one constant argument, the X-class ID; Single
                // and the cast throw otherwise.
                var xClassId = ((Constant)methodCallExpression.Parameters.Single()).Value;

                // Conditions repeating an X-class ID add no second column; for example calls for
                // X, X and Y give just the columns X and Y.
                if (!xClassIds.Contains(xClassId))
                {
                    xClassIds.Add(xClassId);

                    var isClassifiedByClassMethodGenerator = new CurrentItemIsClassifiedByXClassMethodCodeGenerator(_cacheItemType, _cacheXProperties);
                    var sql = isClassifiedByClassMethodGenerator.Generate(methodCallExpression, context);
                    // Single quotes in the alias are doubled so the ID stays a valid quoted SQL
                    // alias.
                    columnStrings.Add($"CASE WHEN {sql} THEN '1' ELSE '0' END AS '{xClassId?.Replace("'", "''")}'");
                }
            }

            // Query DB for X-Class classification on item
            var sqlQuery = new StringBuilder();

            var idColumn = $@"{ItemTable}.[ID]";

            sqlQuery.AppendLine($"SELECT {idColumn}");

            if (columnStrings.Any())
            {
                sqlQuery.AppendLine($", {string.Join(", ", columnStrings)}");
            }

            var currentItemTable = _database.InnDatabase.GetTableName(itemType);
            sqlQuery.AppendLine($"FROM {currentItemTable} {ItemTable}");

            foreach (var joinStatement in context.JoinStatements)
            {
                sqlQuery.AppendLine(joinStatement);
            }

            // Each ID is quoted with its own quotes doubled and the list joined, so a and b'c
            // become 'a','b''c'; a null ID becomes ''.
            var whereStatement = BaseRevertedSecuredFunctionSqlBuilder.GetIdListExpression($"'{string.Join("','", items.Select(item => item?.Replace("'", "''")))}'", idColumn);

            sqlQuery.AppendLine(whereStatement);

            return sqlQuery.ToString();
        }
    }
}
