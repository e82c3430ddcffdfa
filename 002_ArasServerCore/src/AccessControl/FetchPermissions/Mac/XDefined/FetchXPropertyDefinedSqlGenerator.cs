/*
 * Builds the SQL that reports, per item, whether each requested xProperty is defined. Each
 * distinct property name among the expressions gets a CASE column returning '1' or '0', with its
 * condition produced by CurrentItemIsXPropertyDefinedMethodCodeGenerator. The query selects
 * item.[ID] from the item type's table, aliased item, and appends any joins recorded in the shared
 * MethodGeneratorContext. It then filters to the given ids, which are passed as one comma-joined
 * parameter.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Aras.QueryBuilder;
using Aras.Server.Core.AccessControl.Mandatory;
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Core.AccessControl.FetchPermissions.Mac.XDefined
{
    internal class FetchXPropertyDefinedSqlGenerator : IFetchXPropertyDefinedSqlGenerator
    {
        private readonly IDatabase _database;
        private readonly IXProperties _xProperties;
        private readonly IErrorLookup _errorLookup;

        public FetchXPropertyDefinedSqlGenerator(
            IDatabase database,
            IXProperties xProperties,
            IErrorLookup errorLookup)
        {
            _database = database;
            _xProperties = xProperties;
            _errorLookup = errorLookup;
        }

        public SqlQuery GetSqlQuery(XPropertyDefinedByItemIdQueryContext args)
        {
            // One context is shared by every expression, so joins recorded while generating any
            // column are all written after FROM.
            var context = new MethodGeneratorContext(new HashSet<string>(), args.ItemType, false);
            var selectStatements = new List<string>();
            var xPropertyNames = new HashSet<string>();
            foreach (var xPropertyDefinedMethodCallExpression in args.IsXPropertyDefinedMethodCallExpressions)
            {
                // Each expression must have exactly one argument, a Constant holding the xProperty
                // name; otherwise Single or the cast throws.
                var constant = xPropertyDefinedMethodCallExpression.Parameters.Single();
                var xPropertyName = ((Constant)constant).Value;
                // Expressions naming the same xProperty yield one column; for example, two
                // expressions for "p" produce a single CASE aliased 'p'.
                if (!xPropertyNames.Contains(xPropertyName))
                {
                    xPropertyNames.Add(xPropertyName);
                    var methodCodeGenerator =
                        new CurrentItemIsXPropertyDefinedMethodCodeGenerator(_xProperties, _database.InnDatabase, _errorLookup);
                    var code = methodCodeGenerator.Generate(xPropertyDefinedMethodCallExpression, context);
                    // Single quotes in the name are doubled so the alias remains a valid SQL
                    // string literal; for example, a'b becomes 'a''b'.
                    selectStatements.Add($"CASE WHEN {code} THEN '1' ELSE '0' END AS '{xPropertyName.Replace("'", "''")}'");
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

            // Joins come after FROM and before WHERE, which is why they are appended only once
            // every column has been generated.
            foreach (var joinStatement in context.JoinStatements)
            {
                sbSql.AppendWindowsLine(joinStatement);
            }

            var parameters = new InnovatorDBCommandParameterCollection()
            {
                { "@itemIds", InnovatorDataType.string_, string.Join(",", args.ItemIds) },
            };

            // Limits rows to the ids joined into @itemIds; for example, two ids give "id1,id2".
            sbSql.AppendWindowsLine($"WHERE {itemIdColumnAlias} IN (SELECT id FROM GenerateTableOfIDs(@itemIds))");

            return new SqlQuery(sbSql.ToString(), parameters);
        }
    }
}
