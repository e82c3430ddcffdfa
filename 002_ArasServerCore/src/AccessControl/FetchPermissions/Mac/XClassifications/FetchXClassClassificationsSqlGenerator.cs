/*
 * Builds the SQL that FetchXClassClassifications runs. For each distinct xClass name among the
 * expressions, it asks CurrentItemIsClassifiedByXClassMethodCodeGenerator for a boolean condition
 * and wraps it in a CASE column that yields '1' or '0', aliased by that name. All expressions
 * share one MethodGeneratorContext, whose join statements are written after the FROM clause on the
 * item type's table, aliased item. Rows are limited to the given item ids, passed as one
 * comma-joined parameter.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Aras.QueryBuilder;
using Aras.Server.Core.AccessControl.Mandatory;
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Core.AccessControl.FetchPermissions.Mac.XClassifications
{
    internal class FetchXClassClassificationsSqlGenerator : IFetchXClassClassificationsSqlGenerator
    {
        private readonly ICacheItemType _cacheItemType;
        private readonly ICacheXProperties _cacheXProperties;
        private readonly IDatabase _database;

        public FetchXClassClassificationsSqlGenerator(
            ICacheItemType cacheItemType,
            ICacheXProperties cacheXProperties,
            IDatabase database)
        {
            _cacheItemType = cacheItemType;
            _cacheXProperties = cacheXProperties;
            _database = database;
        }

        public SqlQuery GetSqlQuery(XClassClassificationsByItemIdQueryContext args)
        {
            // One context is shared by all expressions, so joins recorded while generating any
            // column are all written after FROM.
            var context = new MethodGeneratorContext(
                new HashSet<string>(),
                args.ItemType,
                false);

            var selectStatements = new List<string>();
            var xClassNames = new HashSet<string>();


            foreach (var isClassifiedByClassMethodCallExpression in args.IsClassifiedByClassMethodCallExpressions)
            {
                var constant = isClassifiedByClassMethodCallExpression.Parameters.Single();
                var xClassName = ((Constant) constant).Value;
                // Expressions naming the same xClass yield a single column; for example, two
                // expressions for "X" produce one CASE aliased 'X'.
                if (!xClassNames.Contains(xClassName))
                {
                    xClassNames.Add(xClassName);
                    var methodCodeGenerator =
                        new CurrentItemIsClassifiedByXClassMethodCodeGenerator(_cacheItemType, _cacheXProperties);
                    var code = methodCodeGenerator.Generate(isClassifiedByClassMethodCallExpression, context);
                    // Single quotes in the name are doubled so the alias stays a valid SQL string
                    // literal; for example, a'b becomes 'a''b'.
                    selectStatements.Add($"CASE WHEN {code} THEN '1' ELSE '0' END AS '{xClassName.Replace("'", "''")}'");
                }
            }

            var sbSql = new StringBuilder();

            const string itemIdColumnAlias = "item.[ID]";
            sbSql.AppendWindowsLine("SELECT " + itemIdColumnAlias);
            if (selectStatements.Any())
            {
                sbSql.AppendWindowsLine(", " + string.Join(", ", selectStatements));
            }

            var calculatedTableName = _database.InnDatabase.GetTableName(args.ItemType);
            sbSql.AppendWindowsLine("FROM " + calculatedTableName + " item");

            // Joins must follow FROM and come before WHERE, so they are written only after every
            // column's code has been generated.
            foreach (var joinStatement in context.JoinStatements)
            {
                sbSql.AppendWindowsLine(joinStatement);
            }

            var parameters = new InnovatorDBCommandParameterCollection();
            // All ids go in one string parameter; for example, two ids give "id1,id2".
            parameters.Add("@itemIds", InnovatorDataType.string_, string.Join(",", args.ItemIds));

            sbSql.AppendWindowsLine(
                $"WHERE {itemIdColumnAlias} IN (SELECT id FROM GenerateTableOfIDs(@itemIds))");

            return new SqlQuery(sbSql.ToString(), parameters);
        }
    }
}
