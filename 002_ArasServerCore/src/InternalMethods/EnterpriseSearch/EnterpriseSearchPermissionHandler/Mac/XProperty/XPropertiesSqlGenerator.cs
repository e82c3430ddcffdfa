/*
 * Builds one parameterized SQL query that returns, for given item IDs of one item type, each
 * item's ID plus a value column and an is-defined column for every allowed x-property. For each
 * distinct x-property name, the property's query builder adds a join to its values table. The join
 * statements and name-deduplicated parameters are collected, and two quoted select columns are
 * taken from that join's alias. The columns, item table, joins and an ID filter are then assembled
 * into SELECT, FROM, JOIN and WHERE clauses.
 */
using Aras.Server.Core.AccessControl.Mandatory;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Aras.Server.Core.InternalMethods.EnterpriseSearch.EnterpriseSearchPermissionHandler.Mac.XProperty
{
    internal class XPropertiesSqlGenerator : IXPropertiesSqlGenerator
    {
        private readonly IDatabase _database;

        /// <summary>
        /// Appended to an x-property name to form its companion is-defined column, so a property
        /// named xColor is read as both xColor and xColor$IS_DEFINED.
        /// </summary>
        internal const string IsDefinedAliasPostfix = "$IS_DEFINED";

        public XPropertiesSqlGenerator(
            IDatabase database)
        {
            _database = database;
        }

        public SqlQuery GetSqlQuery(
            XPropertiesByItemIdQueryContext args)
        {
            // Only the context's JoinStatements set is used here; being a set, identical joins
            // produced by several properties are emitted once.
            MethodGeneratorContext context =
                new MethodGeneratorContext(new HashSet<string>(), args.ItemType, false);
            List<string> selectFieldAliases = new List<string>();
            string mainTableAlias = "item";

            HashSet<string> parameterNamesAdded = new HashSet<string>();
            HashSet<string> xPropertyAliasesAdded = new HashSet<string>();
            InnovatorDBCommandParameterCollection dbParameters = new InnovatorDBCommandParameterCollection();

            foreach (AllowedXProperty item in args.MetadataXProperties)
            {
                // Properties sharing a name are processed once; a repeat would add duplicate
                // joins' columns to the select list.
                if (!xPropertyAliasesAdded.Contains(item.Name))
                {
                    xPropertyAliasesAdded.Add(item.Name);

                    DumbQueryDataInfo xPoropertyDumbQueryDataInfo = new DumbQueryDataInfo(args.ItemType);
                    item.GetSqlQueryBuilderInstance()
                        .AddJoinForXPropertyValuesTable(
                        mainTableAlias,
                        xPoropertyDumbQueryDataInfo,
                        true,
                        _database.InnDatabase);

                    context.JoinStatements.UnionWith(
                        xPoropertyDumbQueryDataInfo.JoinStatements);

                    foreach(InnovatorDBCommandParameter param
                        in xPoropertyDumbQueryDataInfo.DbCommandParameters)
                    {
                        // Parameters are deduplicated by name, so a later parameter whose name is
                        // already present is dropped even if its value differs.
                        if (!parameterNamesAdded.Contains(param.Name))
                        {
                            parameterNamesAdded.Add(param.Name);
                            dbParameters.Add(param);
                        }
                    }



                    // The columns are read through the alias the builder gives the joined values
                    // table, quoted for the database.
                    string foreignTableAliasFQ =
                        _database.InnDatabase.QuoteName(
                            item.GetSqlQueryBuilderInstance()
                                .GetForeignTableAlias(mainTableAlias));
                    string xPropertyAliasFQ =
                        _database.InnDatabase.QuoteName(item.Name);
                    string xPropertyIsDefinedAliasFQ =
                        _database.InnDatabase.QuoteName(item.Name + IsDefinedAliasPostfix);

                    selectFieldAliases.Add(FormattableString.Invariant($"{foreignTableAliasFQ}.{xPropertyAliasFQ}"));
                    selectFieldAliases.Add(FormattableString.Invariant($"{foreignTableAliasFQ}.{xPropertyIsDefinedAliasFQ}"));
                }
            }


            StringBuilder query = new StringBuilder();

            //SQL - SELECT
            string mainTableIdFQ = mainTableAlias + ".[ID]";
            query.AppendLine("SELECT " + mainTableIdFQ);
            // With no x-properties the query selects only the item ID.
            if (selectFieldAliases.Any())
            {
                query.AppendLine(", " + string.Join(", ", selectFieldAliases));
            }

            //SQL - FROM
            string itemTableName = _database.InnDatabase.GetTableName(args.ItemType);
            query.AppendLine("FROM " + itemTableName + " " + mainTableAlias);

            //SQL - JOIN
            foreach (string join in context.JoinStatements)
            {
                query.AppendLine(join);
            }

            string itemIdsParameterName = "@itemIds";
            // The IDs travel as one comma-joined string, e.g. IDs A and B become "A,B", which the
            // WHERE clause expands into rows with GenerateTableOfIDs.
            dbParameters.Add(
                itemIdsParameterName,
                InnovatorDataType.filter_list_,
                string.Join(",", args.ItemIds));

            query.AppendLine($"WHERE {mainTableIdFQ} IN (SELECT id FROM GenerateTableOfIDs({itemIdsParameterName}))");

            return new SqlQuery(
               query.ToString(),
               dbParameters
            );
        }
    }
}
