/*
 * Supplies GetPermissions and EvaluatePermissions from the StandardManagedInternalSqlModules
 * resource folder. The base class recreates either one only when its stored definition differs
 * from the resource text.
 */
using System.Collections.Generic;

namespace Aras.Server.Core.DBClasses.SqlModule;

internal class StandardManagedInternalSqlModule : ManagedInternalSqlModule
{
    protected override string ModuleDirectoryName => "StandardManagedInternalSqlModules";
    /// <summary>
    /// A new list is built on every read, and the base reads it once per `Rebuild`.
    /// </summary>
    protected override IEnumerable<string> ManagedInternalSqlModules => new List<string>
    {
        "GetPermissions",
        "EvaluatePermissions",
    };

    public StandardManagedInternalSqlModule(
        IDatabase database,
        ISqlFunctionHelper sqlFunctionHelper,
        IEvaluatePermissionsVersionGetter evaluatePermissionsVersionGetter)
        : base(database, sqlFunctionHelper, evaluatePermissionsVersionGetter)
    {
    }
}
