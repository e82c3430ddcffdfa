/*
 * Private permission behavior: None (0, the default) or Any.
 */
namespace Aras.Server.Core
{
    internal enum PrivatePermissionBehavior
    {
        None = 0,
        Any = 1
    }
}
