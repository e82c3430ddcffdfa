/*
 * Declares one boolean check, IsMacSupportEnabled, that takes no arguments.
 */
namespace Aras.Server.Core.InternalMethods.EnterpriseSearch.EnterpriseSearchPermissionHandler.Mac
{
    internal interface IMacHandlingSupportChecker
    {
        bool IsMacSupportEnabled();
    }
}
