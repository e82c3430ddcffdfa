using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Aras.Server.Core.AccessControl.Mandatory;

namespace Aras.Server.Core.AccessControl.FetchPermissions.Mac.XProperty
{
    internal class XPropertiesSqlGenerator : IXPropertiesSqlGenerator
    {
        internal const string IsDefinedAliasPostfix = "$IS_DEFINED";

        private readonly IDatabase _database;

        public XPropertiesSqlGenerator(IDatabase database)
        {
            _database = database;
        }

        /// <summary>
        /// Builds one query that returns, per item ID, the value and the '$IS_DEFINED' column of each
        /// distinct extended property of the context, read from its values table by an outer join.
        /// </summary>
        public SqlQuery GetSqlQuery(XPropertiesByItemIdQueryContext args)
        {
            var context = new MethodGeneratorContext(new HashSet<string>(), args.ItemType, false);
            var selectStatements = new List<string>();
            var xPropertyNames = new HashSet<string>();
            var parameterNames = new HashSet<string>();
            var parameters = new InnovatorDBCommandParameterCollection();
            const string mainTableAlias = "item";

            foreach (var xProperty in args.MetadataXProperties)
            {
                // A repeated name is skipped, so no join or column is produced twice.
                if (!xPropertyNames.Add(xProperty.Name))
                {
                    continue;
                }

                var dumbQueryDataInfo = new DumbQueryDataInfo(args.ItemType);
                xProperty.GetSqlQueryBuilderInstance()
                    .AddJoinForXPropertyValuesTable(mainTableAlias, dumbQueryDataInfo, true, _database.InnDatabase);
                context.JoinStatements.UnionWith(dumbQueryDataInfo.JoinStatements);

                // Several joins may carry a parameter of the same name; it goes in once.
                foreach (InnovatorDBCommandParameter parameter in dumbQueryDataInfo.DbCommandParameters)
                {
                    if (parameterNames.Add(parameter.Name))
                    {
                        parameters.Add(parameter);
                    }
                }

                var foreignTableAlias = _database.InnDatabase.QuoteName(
                    xProperty.GetSqlQueryBuilderInstance().GetForeignTableAlias(mainTableAlias));
                selectStatements.Add(FormattableString.Invariant($"{foreignTableAlias}.{_database.InnDatabase.QuoteName(xProperty.Name)}"));
                selectStatements.Add(FormattableString.Invariant($"{foreignTableAlias}.{_database.InnDatabase.QuoteName(xProperty.Name + IsDefinedAliasPostfix)}"));
            }

            var sbSql = new StringBuilder();

            const string itemIdColumnAlias = mainTableAlias + ".[ID]";
            sbSql.AppendWindowsLine("SELECT " + itemIdColumnAlias);
            if (selectStatements.Any())
            {
                sbSql.AppendWindowsLine(", " + string.Join(", ", selectStatements));
            }

            sbSql.AppendWindowsLine("FROM " + _database.InnDatabase.GetTableName(args.ItemType) + " " + mainTableAlias);

            foreach (var joinStatement in context.JoinStatements)
            {
                sbSql.AppendWindowsLine(joinStatement);
            }

            // The IDs go in as one comma-joined parameter, split back into rows by GenerateTableOfIDs.
            parameters.Add("@itemIds", InnovatorDataType.filter_list_, string.Join(",", args.ItemIds));
            sbSql.AppendWindowsLine($"WHERE {itemIdColumnAlias} IN (SELECT id FROM GenerateTableOfIDs(@itemIds))");

            return new SqlQuery(sbSql.ToString(), parameters);
        }
    }
}
