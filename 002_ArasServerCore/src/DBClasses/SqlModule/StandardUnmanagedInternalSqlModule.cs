/*
 * Lists six utility functions from the StandardUnmanagedInternalSqlModules resource folder.
 * `Rebuild` delegates to the base, which creates only those not yet present in the default schema
 * and never updates existing ones, even when their resource text has changed.
 */
using System.Collections.Generic;

namespace Aras.Server.Core.DBClasses.SqlModule
{
    internal class StandardUnmanagedInternalSqlModule : UnmanagedInternalSqlModule
    {
        protected override IEnumerable<string> UnmanagedInternalSqlModules { get; } = new List<string>
        {
            "GenerateTableOfIDs",
            "GenerateTableOfValues",
            "GetFileContainerItem",
            "GetFileContainerItem_ExcludeRepresentationFile",
            "GetSSVCItem",
            "ParseEnvironmentAttributes"
        };

        protected override string ModuleDirectoryName { get; } = "StandardUnmanagedInternalSqlModules";

        public StandardUnmanagedInternalSqlModule(IDatabase database) : base(database)
        {
        }

        public override void Rebuild()
        {
            RebuildStaticSqlModule();
        }
    }
}
