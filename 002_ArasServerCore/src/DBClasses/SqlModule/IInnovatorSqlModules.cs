/*
 * Exposes one parameterless Rebuild call for the Innovator SQL modules.
 */
namespace Aras.Server.Core.DBClasses.SqlModule
{
    internal interface IInnovatorSqlModules
    {
        void Rebuild();
    }
}
