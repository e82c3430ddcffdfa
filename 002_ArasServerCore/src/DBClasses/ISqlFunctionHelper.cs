/*
 * Drops and lists SQL functions in a schema. A drop takes either names or a SqlFunctionInfo.
 * Lookups return dictionaries keyed by string and can be narrowed by SQL module names, and
 * procedures can be included on request.
 */
using System.Collections.Generic;
using Aras.Server.Core.DBClasses.SqlModule;

namespace Aras.Server.Core.DBClasses
{
    internal interface ISqlFunctionHelper
    {
        void DropSqlFunction(string schemaName, string functionName, bool isProcedure = false);
        void DropSqlFunction(SqlFunctionInfo functionInfo);

        Dictionary<string, string> GetFunctionStatementMap(string schemaName,
            IEnumerable<string> sqlModules = null);

        Dictionary<string, SqlFunctionInfo> GetFunctions(string schemaName,
            IEnumerable<string> sqlModules = null,
            bool includingProcedures = false);
    }
}
