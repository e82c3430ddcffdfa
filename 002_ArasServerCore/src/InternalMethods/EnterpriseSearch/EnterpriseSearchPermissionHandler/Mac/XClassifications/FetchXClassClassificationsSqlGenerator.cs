/*
 * Builds one SELECT over the item type's table that returns each requested item's ID plus one CASE
 * column per distinct x-class name, aliased by that name and holding '1' or '0'. Each class test
 * comes from a code generator that writes its SQL condition and registers any joins it needs in a
 * shared MethodGeneratorContext, and those joins are written after the FROM clause. Item ids
 * travel as a single comma-joined parameter, which GenerateTableOfIDs expands.
 */
using System.Linq;
using System.Collections.Generic;
using System.Text;
using Aras.Server.Core.AccessControl.Mandatory;

namespace Aras.Server.Core.InternalMethods.EnterpriseSearch.EnterpriseSearchPermissionHandler.Mac.XClassifications
{
    internal class FetchXClassClassificationsSqlGenerator : IFetchXClassClassificationsSqlGenerator
    {
        private readonly ICacheItemType _cacheItemType;
        private readonly ICacheXProperties _cacheXProperties;
        private readonly IDatabase _database;
        public FetchXClassClassificationsSqlGenerator(ICacheItemType cacheItemType, ICacheXProperties cacheXProperties, IDatabase database)
        {
            _cacheItemType = cacheItemType;
            _cacheXProperties = cacheXProperties;
            _database = database;
        }

        public SqlQuery GetSqlQuery(XClassClassificationsByItemIdQueryContext args)
        {
            // All the generators below share this context, and its JoinStatements are read only
            // after every condition has been generated.
            var methodGeneratorContext = new MethodGeneratorContext(new HashSet<string>(), args.ItemType, false);

            List<string> selectParts = new List<string>();
            HashSet<string> xClassNames = new HashSet<string>();

            foreach (Aras.QueryBuilder.MethodCallExpression method in args.IsClassifiedByClassMethodCallExpressions)
            {
                string xClassName = ((Aras.QueryBuilder.Constant)method.Parameters.Single()).Value;
                // Repeated class names are skipped, so each alias appears once and the fetch can
                // read it by name.
                if (!xClassNames.Contains(xClassName))
                {
                    xClassNames.Add(xClassName);
                    var methodCodeGenerator = new CurrentItemIsClassifiedByXClassMethodCodeGenerator(_cacheItemType, _cacheXProperties);
                    string sql = methodCodeGenerator.Generate(method, methodGeneratorContext);
                    // Quotes in the alias are doubled, so a name a'b becomes 'a''b' and the column
                    // is still read back as a'b.
                    selectParts.Add($"CASE WHEN {sql} THEN '1' ELSE '0' END AS '{xClassName?.Replace("'", "''")}'");
                }
            }

            var builder = new StringBuilder();

            string baseAlias = "item";
            string idColumn = $"{baseAlias}.[ID]";
            builder.AppendLine($"SELECT {idColumn}");
            
            if (selectParts.Any())
            {
                builder.AppendLine($", {string.Join(", ", selectParts)}");
            }

            // The table is aliased item so that idColumn, item.[ID], resolves against it.
            string existingTableName = _database.InnDatabase.GetTableName(args.ItemType);
            builder.AppendLine($"FROM {existingTableName} {baseAlias}");

            foreach (string joinStatement in methodGeneratorContext.JoinStatements)
            {
                builder.AppendLine(joinStatement);
            }

            var parameters = new InnovatorDBCommandParameterCollection();
            string itemIdsParameter = "@itemIds";
            // Ids ["A", "B"] become the single value "A,B".
            parameters.Add(itemIdsParameter, InnovatorDataType.filter_list_, string.Join(",", args.ItemIds));
            builder.AppendLine($"WHERE {idColumn} IN (SELECT id FROM GenerateTableOfIDs({itemIdsParameter}))");

            return new SqlQuery(builder.ToString(), parameters);
        }
    }
}
