/*
 * Whether to check permissions; NoCheck is 0, the default.
 */
namespace Aras.Server.Core
{
    internal enum PermissionBehavior
    {
        NoCheck = 0,
        Check = 1
    }
}
