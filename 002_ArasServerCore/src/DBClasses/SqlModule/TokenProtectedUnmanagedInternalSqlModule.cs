/*
 * Lists twelve SQL modules from the TokenProtectedUnmanagedInternalSqlModules resource folder:
 * user and e-signature validation, protected-variable access and table-column operations.
 * `Rebuild` delegates to the base, which creates each missing object in the default schema and
 * leaves existing ones untouched, even if the resource text has changed. Every module runs with an
 * empty parameter collection, since `GetSqlModuleParameters` is not overridden.
 */
using System.Collections.Generic;

namespace Aras.Server.Core.DBClasses.SqlModule
{
    internal class TokenProtectedUnmanagedInternalSqlModule : UnmanagedInternalSqlModule
    {
        protected override IEnumerable<string> UnmanagedInternalSqlModules { get; } = new List<string>
        {
            "ValidateUserByUserIdAndHashedPassword",
            "ValidateUserByUserIdAndHashedESignature",
            "ProtectedVariable",
            "InsertProtectedVariable",
            "UpdateProtectedVariable",
            "DeleteProtectedVariable",
            "DenySelectOnTableColumn",
            "RevokeSelectOnTableColumn",
            "AlterTableColumn",
            "AddTableColumn",
            "DropTableColumn",
            "AddMultiLingualColumns",
        };

        protected override string ModuleDirectoryName { get; } = "TokenProtectedUnmanagedInternalSqlModules";

        public TokenProtectedUnmanagedInternalSqlModule(IDatabase database) : base(database)
        {
        }

        public override void Rebuild()
        {
            RebuildStaticSqlModule();
        }
    }
}
