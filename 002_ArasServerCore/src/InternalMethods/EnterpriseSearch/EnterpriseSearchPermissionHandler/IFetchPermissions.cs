/*
 * Contract that returns a read-only collection of result items for one item type, a begin and end
 * page number, and a list of ids.
 */
using System.Collections.Generic;

namespace Aras.Server.Core.InternalMethods.EnterpriseSearch.EnterpriseSearchPermissionHandler
{
    internal interface IFetchPermissions
    {
        IReadOnlyCollection<FetchPermissionsResultItem> FetchItemIds(ItemTypeInfo thisItemType, int pageBeginNumber, int pageEndNumber, IEnumerable<string> idList);
    }
}
