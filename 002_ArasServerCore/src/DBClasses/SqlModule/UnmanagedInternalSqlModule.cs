/*
 * Creates listed SQL modules that are missing from the default schema, without comparing or
 * replacing any that already exist. A single query against `sys.all_objects` finds which names are
 * present in that schema. Each other name then has its placeholder-substituted body loaded from
 * resources and executed with its parameters.
 */
using System.Collections.Generic;
using System.Linq;

namespace Aras.Server.Core.DBClasses.SqlModule
{
    internal abstract class UnmanagedInternalSqlModule : InternalSqlModuleBase
    {
        private readonly IDatabase _database;

        protected abstract IEnumerable<string> UnmanagedInternalSqlModules { get; }

        /// <summary>
        /// The internal constructor limits subclasses to this assembly.
        /// </summary>
        internal UnmanagedInternalSqlModule(IDatabase database)
        {
            _database = database;
        }

        protected void RebuildStaticSqlModule()
        {
            var schemaName = _database.InnDatabase.GetDefaultSchemaName();
            RebuildInnovatorStaticSqlModules(UnmanagedInternalSqlModules, schemaName);
        }

        private void RebuildInnovatorStaticSqlModules(IEnumerable<string> sqlModules, string sqlSchema)
        {
            var existingSqlModuleNamesInDatabase = GetExistingSqlModuleNamesFromDatabase(sqlModules, sqlSchema);

            foreach (var sqlModuleName in sqlModules)
            {
                // Existence is judged by name alone, so an existing object keeps its old
                // definition regardless of the resource text.
                if (existingSqlModuleNamesInDatabase.Contains(sqlModuleName)) { continue; }

                var sqlModuleBody = GetSqlModuleBody(sqlModuleName, sqlSchema, sqlModuleName);
                var sqlModuleParameters = GetSqlModuleParameters(sqlModuleName);

                _database.InnDatabase.ExecuteSQL(sqlModuleBody, sqlModuleParameters);
            }
        }

        private ISet<string> GetExistingSqlModuleNamesFromDatabase(IEnumerable<string> sqlModules, string schemaName)
        {
            var wrappedInQuotationsSqlModuleNames = sqlModules.Select(SqlQueryHelper.WrapStringInQuotes);
            // The quoted names are joined with commas to form the IN list of the query below.
            var sqlModules2 = string.Join(",", wrappedInQuotationsSqlModuleNames);
            // Single quotes are doubled so the schema fits inside the literal, e.g. ab'c becomes
            // ab''c; a null schema interpolates as empty text.
            var escapedSchemaName = schemaName?.Replace("'", "''");
            var selectQuery =
                $@"SELECT [name]
FROM sys.all_objects 
WHERE [name] IN ({sqlModules2}) AND SCHEMA_NAME([schema_id]) = '{escapedSchemaName}'";

            // Collects the `name` column of every row into a default string set, so the `Contains`
            // check above is case-sensitive.
            return _database.InnDatabase.ExecuteSelectCommand(selectQuery).Enumerate()
                .Select(dataSet => dataSet["name"] as string)
                .ToHashSet();
        }
    }
}
