/*
 * Factory contract that builds an IFetchPermissionsInternal for one item type, given an
 * IFetchPermissions root.
 */
namespace Aras.Server.Core.InternalMethods.EnterpriseSearch.EnterpriseSearchPermissionHandler
{
    internal interface IFetchPermissionsInternalFactory
    {
        IFetchPermissionsInternal Create(ItemTypeInfo thisItemType, IFetchPermissions fetchPermissionsRoot);
    }
}
