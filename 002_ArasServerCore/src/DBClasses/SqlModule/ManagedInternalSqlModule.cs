/*
 * Keeps a set of SQL functions in step with their embedded definitions. For each name it builds
 * the expected body and compares it with the definition stored in the default schema. Only on a
 * difference does it drop the stored object and execute the new body. EvaluatePermissions comes
 * from an _OldVersion resource unless the version getter reports "2".
 */
using System.Collections.Generic;

namespace Aras.Server.Core.DBClasses.SqlModule;

internal abstract class ManagedInternalSqlModule : InternalSqlModuleBase
{
    private readonly IDatabase _database;
    private readonly ISqlFunctionHelper _sqlFunctionHelper;
    private readonly IEvaluatePermissionsVersionGetter _evaluatePermissionsVersionGetter;

    protected abstract IEnumerable<string> ManagedInternalSqlModules { get; }

    public ManagedInternalSqlModule(IDatabase database, ISqlFunctionHelper sqlFunctionHelper, IEvaluatePermissionsVersionGetter evaluatePermissionsVersionGetter)
    {
        _database = database;
        _sqlFunctionHelper = sqlFunctionHelper;
        _evaluatePermissionsVersionGetter = evaluatePermissionsVersionGetter;
    }

    public override void Rebuild()
    {
        var schemaName = _database.InnDatabase.GetDefaultSchemaName();
        RebuildInnovatorDynamicSqlModules(ManagedInternalSqlModules, schemaName);
    }

    private void RebuildInnovatorDynamicSqlModules(IEnumerable<string> sqlModules, string sqlSchema)
    {
        // Looks up all listed functions in one call before the loop, keyed by module name.
        var existingSqlFunctions = _sqlFunctionHelper.GetFunctions(sqlSchema, sqlModules);

        foreach (var sqlModuleName in sqlModules)
        {
            var doesFunctionExist = existingSqlFunctions.TryGetValue(sqlModuleName, out var existingFunctionInfo);
            var resourceFileName = GetResourceFileName(sqlModuleName);
            var sqlModuleBody = GetSqlModuleBody(sqlModuleName, sqlSchema, resourceFileName);
            var sqlModuleParameters = GetSqlModuleParameters(sqlModuleName);

            // Ordinal comparison, so any change in case or whitespace triggers a rebuild. A
            // missing function gives a null definition, which never equals a loaded body.
            if (string.Equals(existingFunctionInfo?.Definition, sqlModuleBody, System.StringComparison.Ordinal))
            {
                continue;
            }

            // The stored object is removed before the new body runs.
            if (doesFunctionExist)
            {
                _sqlFunctionHelper.DropSqlFunction(existingFunctionInfo);
            }

            _database.InnDatabase.ExecuteSQL(sqlModuleBody, sqlModuleParameters);
        }
    }

    private string GetResourceFileName(string sqlModuleName)
    {
        var evaluatePermissionsVersion = _evaluatePermissionsVersionGetter.GetVersion();
        // Example: "GetPermissions" keeps its name; "EvaluatePermissions" with version "1" becomes
        // "EvaluatePermissions_OldVersion".
        if (sqlModuleName != "EvaluatePermissions" ||
            evaluatePermissionsVersion == "2")
        {
            return sqlModuleName;
        }

        return sqlModuleName + "_OldVersion";
    }
}
