/*
 * Takes the same inputs as IFetchPermissions, but returns a single FetchPermissionsResult object
 * instead of a read-only collection of items.
 */
using System.Collections.Generic;

namespace Aras.Server.Core.InternalMethods.EnterpriseSearch.EnterpriseSearchPermissionHandler
{
    internal interface IFetchPermissionsInternal
    {
        FetchPermissionsResult FetchItemIds(
            ItemTypeInfo thisItemType,
            int pageBeginNumber,
            int pageEndNumber,
            IEnumerable<string> idList);
    }
}
