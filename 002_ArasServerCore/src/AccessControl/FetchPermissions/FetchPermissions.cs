/*
 * Carries a permission-fetch request to a worker chosen for its item type. FetchPermissions keeps
 * only its factory. Each FetchItemIds call asks the factory for an implementation bound to the
 * request's ItemType, passing itself along, and returns that implementation's FetchItemIds result.
 */
using System.Collections.Generic;

namespace Aras.Server.Core.AccessControl.FetchPermissions
{
    /// <summary>
    /// Immutable once built: the constructor sets every value, and each property is get-only.
    /// </summary>
    internal class FetchItemIdsRequest
    {
        public FetchItemIdsRequest(ItemTypeInfo itemType, int pageBeginNumber, int pageEndNumber, System.Collections.Generic.IEnumerable<string> idList, bool excludeUsersUnableToLogon)
        {
            ItemType = itemType;
            PageBeginNumber = pageBeginNumber;
            PageEndNumber = pageEndNumber;
            IdList = idList;
            ExcludeUsersUnableToLogon = excludeUsersUnableToLogon;
        }
        public ItemTypeInfo ItemType { get; }
        public int PageBeginNumber { get; }
        public int PageEndNumber { get; }
        public IEnumerable<string> IdList { get; }
        public bool ExcludeUsersUnableToLogon { get; }
    }

    internal class FetchPermissions : IFetchPermissions
    {
        private readonly IFetchPermissionsInternalFactory _fetchPermissionsInternalFactory;

        public FetchPermissions(IFetchPermissionsInternalFactory fetchPermissionsInternalFactory)
        {
            _fetchPermissionsInternalFactory = fetchPermissionsInternalFactory;
        }

        /// <summary>
        /// Explicit interface implementation, so callers can reach it only through an
        /// IFetchPermissions reference.
        /// </summary>
        IReadOnlyCollection<FetchPermissionsResultItem> IFetchPermissions.FetchItemIds(FetchItemIdsRequest fetchItemIdsRequest)
        {
            return _fetchPermissionsInternalFactory.Create(fetchItemIdsRequest.ItemType, this).FetchItemIds(fetchItemIdsRequest);
        }
    }
}
