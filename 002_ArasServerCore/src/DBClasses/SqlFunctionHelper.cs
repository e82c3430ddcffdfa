/*
 * Reads and drops SQL Server functions, and optionally stored procedures, in one schema through
 * the IDatabase connection. Lookups query sys.all_objects for types IF, TF and FN, plus P on
 * request, optionally narrowed to given names. Each row becomes a SqlFunctionInfo, and the results
 * are keyed case-insensitively by name. Drops build a DROP FUNCTION or DROP PROCEDURE statement
 * from the schema-qualified name.
 */
using System.Collections.Generic;
using System.Linq;
using Aras.Server.Core.DBClasses.SqlModule;

namespace Aras.Server.Core.DBClasses;

internal sealed class SqlFunctionHelper : ISqlFunctionHelper
{
    private readonly IDatabase _database;

    public SqlFunctionHelper(IDatabase database)
    {
        _database = database;
    }

    public void DropSqlFunction(string schemaName, string functionName, bool isProcedure = false)
    {
        // The schema and name go through SqlQueryHelper before they are put into the DDL text.
        var safeDbName = SqlQueryHelper.GetSafeDbObjNameWithSchemaName(schemaName, functionName);
        var sql = $"DROP {(isProcedure ? "PROCEDURE" : "FUNCTION")} {safeDbName}";
        _database.InnDatabase.ExecuteSQL(sql);
    }

    public void DropSqlFunction(SqlFunctionInfo functionInfo)
    {
        DropSqlFunction(functionInfo.Schema, functionInfo.Name, functionInfo.IsProcedure);
    }

    public Dictionary<string, string> GetFunctionStatementMap(string schemaName, IEnumerable<string> sqlModules = null)
    {
        // ToDictionary throws ArgumentException if two rows have names that differ only in case.
        return GetSqlFunctionsFromDB(schemaName, sqlModules).ToDictionary(f => f.Name, f => f.Definition, System.StringComparer.OrdinalIgnoreCase);
    }

    public Dictionary<string, SqlFunctionInfo> GetFunctions(string schemaName, IEnumerable<string> sqlModules = null, bool includingProcedures = false)
    {
        return GetSqlFunctionsFromDB(schemaName, sqlModules, includingProcedures).ToDictionary(f => f.Name, f => f, System.StringComparer.OrdinalIgnoreCase);
    }

    private IEnumerable<SqlFunctionInfo> GetSqlFunctionsFromDB(string schemaName, IEnumerable<string> sqlModules = null, bool includingProcedures = false)
    {
        // Single quotes in the schema are doubled, so O'X is sent as 'O''X' and stays one literal.
        // A null schema becomes an empty literal.
        var query = $@"SELECT objs.name, SCHEMA_NAME(objs.schema_id) [schema], OBJECT_DEFINITION(objs.object_id) [definition], objs.type
FROM sys.all_objects objs
WHERE SCHEMA_NAME(objs.schema_id) = '{schemaName?.Replace("'", "''")}' AND objs.[type] IN ('IF', 'TF', 'FN'{(includingProcedures ? ", 'P'" : string.Empty)})";

        // A null or empty module list adds no name filter, so every function in the schema is
        // returned.
        if (sqlModules != null && sqlModules.Any())
        {
            var quotedModules = sqlModules.Select(SqlQueryHelper.WrapStringInQuotes);
            var commaSeparatedModules = string.Join(",", quotedModules);

            query += " AND [name] IN (" + commaSeparatedModules + ")";
        }

        return ApplySql(query);
    }

    /// <summary>
    /// The query has already run in ApplySql, but rows are read lazily until the caller enumerates
    /// them. The type column is trimmed because sys.objects type is char(2), so a procedure reads
    /// "P ". Rows with no name or no definition are dropped; OBJECT_DEFINITION returns NULL when
    /// the text cannot be read.
    /// </summary>
    private static IEnumerable<SqlFunctionInfo> ParseSqlResult(InnovatorDataSet innovatorDataSet)
    {
        return innovatorDataSet.Enumerate() // the helper overcomes a bug that causes geting stuck in an endless loop when 'eof' is missing
            .Select(s => new SqlFunctionInfo
            {
                Name = s["name"] as string,
                Schema = s["schema"] as string,
                Definition = s["definition"] as string,
                IsProcedure = string.Equals((s["type"] as string).Trim(), "P", System.StringComparison.Ordinal)
            })
            .Where(f => !string.IsNullOrEmpty(f.Name) && !string.IsNullOrEmpty(f.Definition));
    }

    private IEnumerable<SqlFunctionInfo> ApplySql(string sqlStatmentQuery)
    {
        var innovatorDataSet = _database.InnDatabase.ExecuteSelectCommand(sqlStatmentQuery); 

        return ParseSqlResult(innovatorDataSet);
    }
}
