/*
 * Builds one SELECT over the item type's table that returns each requested item's ID plus one CASE
 * column per distinct x-property name, aliased by that name and holding '1' or '0'. Each condition
 * comes from a code generator that is given IXProperties, the database and the error lookup. That
 * generator writes the SQL test and registers any joins it needs in a shared
 * MethodGeneratorContext, whose joins are written after FROM. Item ids go in as one comma-joined
 * parameter, which GenerateTableOfIDs expands.
 */
using System.Text;
using System.Linq;
using System.Collections.Generic;
using Aras.Server.Core.AccessControl.Mandatory;

namespace Aras.Server.Core.InternalMethods.EnterpriseSearch.EnterpriseSearchPermissionHandler.Mac.XDefined
{
    internal class FetchXPropertyDefinedSqlGenerator : IFetchXPropertyDefinedSqlGenerator
    {
        
        private readonly IDatabase _database;
        private readonly IXProperties _xProperties;
        private readonly Abstractions.Internal.IErrorLookup _errorLookup;
        public FetchXPropertyDefinedSqlGenerator(IDatabase database, IXProperties xProperties, Abstractions.Internal.IErrorLookup errorLookup)
        {
            _database = database;
            _xProperties = xProperties;
            _errorLookup = errorLookup;
        }
           
        public SqlQuery GetSqlQuery(XPropertyDefinedByItemIdQueryContext args)
        {
            // All the generators share this context, and JoinStatements is read only after every
            // condition exists.
            var methodGeneratorContext = new MethodGeneratorContext(new HashSet<string>(), args.ItemType, false);

            List<string> selectParts = new List<string>();
            HashSet<string> xPropertyNames = new HashSet<string>();

            foreach (Aras.QueryBuilder.MethodCallExpression method in args.IsXPropertyDefinedMethodCallExpressions)
            {
                string xPropertyName = ((Aras.QueryBuilder.Constant)method.Parameters.Single()).Value;
                // Repeated names are skipped, so each alias appears once and FetchXPropertyDefined
                // can read it by name.
                if (!xPropertyNames.Contains(xPropertyName))
                {
                    xPropertyNames.Add(xPropertyName);
                    var methodCodeGenerator = new CurrentItemIsXPropertyDefinedMethodCodeGenerator(_xProperties, _database.InnDatabase, _errorLookup);
                    string sql = methodCodeGenerator.Generate(method, methodGeneratorContext);
                    // Doubling quotes keeps a name like a'b a valid alias 'a''b' that reads back
                    // as a'b.
                    selectParts.Add($"CASE WHEN {sql} THEN '1' ELSE '0' END AS '{xPropertyName?.Replace("'", "''")}'");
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

            string existingTableName = _database.InnDatabase.GetTableName(args.ItemType);
            builder.AppendLine($"FROM {existingTableName} {baseAlias}");

            foreach (string joinStatement in methodGeneratorContext.JoinStatements)
            {
                builder.AppendLine(joinStatement);
            }

            string itemIdsParameter = "@itemIds";

            // Ids ["A", "B"] are sent as the one value "A,B".
            var parameters = new InnovatorDBCommandParameterCollection
            {
                { itemIdsParameter, InnovatorDataType.filter_list_, string.Join(",", args.ItemIds) }
            };
            builder.AppendLine($"WHERE {idColumn} IN (SELECT id FROM GenerateTableOfIDs({itemIdsParameter}))");

            return new SqlQuery(builder.ToString(), parameters);
        }
    }
}
