/*
 * Returns a version string for permission evaluation through one call.
 */
namespace Aras.Server.Core.DBClasses.SqlModule
{
    internal interface IEvaluatePermissionsVersionGetter
    {
        string GetVersion();
    }
}
