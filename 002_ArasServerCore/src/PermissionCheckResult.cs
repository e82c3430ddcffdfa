/*
 * Permission outcome values are 9, -1 and 0; NoPermissions is default.
 */
namespace Aras.Server.Core
{
    internal enum PermissionCheckResult
    {
        HasPermissions = 9,
        CheckInDb = -1,
        NoPermissions = 0
    }
}
