/*
 * Declares the same paged key-to-user-records fetch as the file-based interface, but scoped to one
 * given item type.
 */
using System.Collections.Generic;

namespace Aras.Server.Core.InternalMethods.EnterpriseSearch.EnterpriseSearchPermissionHandler
{
    internal interface IFetchPermissionsByItemType
    {
        SortedDictionary<string, List<Aras.Server.Core.EnterpriseSearch.UserRecord>>
            FetchItemIds(ItemTypeInfo thisItemType, int pageBeginNumber, int pageEndNumber, string idList);
    }
}
