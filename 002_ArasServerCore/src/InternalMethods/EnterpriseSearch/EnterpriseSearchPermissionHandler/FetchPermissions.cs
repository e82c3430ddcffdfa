/*
 * Entry point for permission fetching: it asks the factory for a fetcher suited to the item type
 * and forwards the paging values and ids to it unchanged.
 */
using System.Collections.Generic;
using Aras.Server.Core.InternalMethods.EnterpriseSearch.EnterpriseSearchFilePermission;

namespace Aras.Server.Core.InternalMethods.EnterpriseSearch.EnterpriseSearchPermissionHandler
{
    internal class FetchPermissions : IFetchPermissions
    {
        private readonly IFetchPermissionsInternalFactory _fetchPermissionsInternalFactory;

        public FetchPermissions(IFetchPermissionsInternalFactory fetchPermissionsInternalFactory)
        {
            _fetchPermissionsInternalFactory = fetchPermissionsInternalFactory;
        }

        IReadOnlyCollection<FetchPermissionsResultItem> IFetchPermissions.FetchItemIds(ItemTypeInfo thisItemType, int pageBeginNumber,
            int pageEndNumber, IEnumerable<string> idList)
        {
            // Passing this lets the created fetcher call back into the root, as the file fetcher
            // does for each owning item type.
            return _fetchPermissionsInternalFactory.Create(thisItemType, this)
                .FetchItemIds(thisItemType, pageBeginNumber, pageEndNumber, idList);
        }
    }
}
