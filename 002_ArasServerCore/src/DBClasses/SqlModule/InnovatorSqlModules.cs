/*
 * Rebuilds the internal SQL modules in a fixed sequence: standard unmanaged functions first, then
 * the database-owner scripts under privileged execution, and last the standard managed permission
 * functions.
 */
namespace Aras.Server.Core.DBClasses.SqlModule
{
    internal class InnovatorSqlModules : IInnovatorSqlModules
    {
        private readonly StandardUnmanagedInternalSqlModule _standardUnmanagedInternalSqlModule;
        private readonly StandardManagedInternalSqlModule _standardManagedInternalSqlModule;
        private readonly DatabaseOwnerInternalSqlModule _databaseOwnerInternalSqlModule;

        public InnovatorSqlModules(StandardUnmanagedInternalSqlModule standardUnmanagedInternalSqlModule, StandardManagedInternalSqlModule standardManagedInternalSqlModule, DatabaseOwnerInternalSqlModule databaseOwnerInternalSqlModule)
        {
            _standardUnmanagedInternalSqlModule = standardUnmanagedInternalSqlModule;
            _standardManagedInternalSqlModule = standardManagedInternalSqlModule;
            _databaseOwnerInternalSqlModule = databaseOwnerInternalSqlModule;
        }

        /// <summary>
        /// The calls are sequential with no catch, so an exception in one step prevents the steps
        /// after it.
        /// </summary>
        public void Rebuild()
        {
            _standardUnmanagedInternalSqlModule.Rebuild();
            _databaseOwnerInternalSqlModule.Rebuild();
            _standardManagedInternalSqlModule.Rebuild();
        }
    }
}
