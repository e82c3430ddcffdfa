/*
 * Supplies two user-validation functions from the TokenProtectedManagedInternalSqlModules resource
 * folder. The base class compares each stored definition with the resource text and recreates it
 * on any difference; the version getter alters only the EvaluatePermissions name, so neither
 * function here is affected.
 */
using System.Collections.Generic;

namespace Aras.Server.Core.DBClasses.SqlModule;

internal class TokenProtectedManagedInternalSqlModule : ManagedInternalSqlModule
{
    protected override string ModuleDirectoryName => "TokenProtectedManagedInternalSqlModules";
    protected override IEnumerable<string> ManagedInternalSqlModules => new List<string>
    {
        "ValidateUserByLoginNameAndHashedPassword",
        "ValidateUserByLogNameAndPasswordHashLockoutStrategy"
    };

    public TokenProtectedManagedInternalSqlModule(
        IDatabase database,
        ISqlFunctionHelper sqlFunctionHelper,
        IEvaluatePermissionsVersionGetter evaluatePermissionsVersionGetter)
        : base(database, sqlFunctionHelper, evaluatePermissionsVersionGetter)
    {
    }
}
