/*
 * Contract that applies handling to a FetchPermissionsResult for an item type; the method returns
 * nothing.
 */
namespace Aras.Server.Core.InternalMethods.EnterpriseSearch.EnterpriseSearchPermissionHandler.Mac
{
    internal interface IMacHandler
    {
        void HandleResultWithMacLogic(ItemTypeInfo itemType, FetchPermissionsResult result);
    }
}
