/*
 * Answers which users can discover each item in a set of items of one item type. Ask validates the
 * context and copies its cache settings into the shared AccessControlCacheSettings object. It then
 * resolves the item type by id or by name through the item type cache, and asks IFetchPermissions
 * for the user ids of every item in a single request. Each result maps the requested permission
 * type to the user ids returned for that item.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Aras.Server.Core.AccessControl.Cache;
using Aras.Server.Core.AccessControl.FetchPermissions;

namespace Aras.Server.Core.PermissionsImplementation.GetUsersWithAccessToItems
{
    class Query : IQuery<GetUsersWithAccessToItemsContext, IReadOnlyCollection<UsersWithAccessToItem>>
    {
        private readonly AccessControlCacheSettings _accessControlCacheSettings;
        private readonly IFetchPermissions _fetchPermissions;
        private readonly ICacheItemType _cacheItemType;
        private readonly Validate _validate;

        public Query(AccessControlCacheSettings accessControlCacheSettings,
            IFetchPermissions fetchPermissions,
            ICacheItemType cacheItemType,
            Validate validate)
        {
            _accessControlCacheSettings = accessControlCacheSettings;
            _fetchPermissions = fetchPermissions;
            _cacheItemType = cacheItemType;
            _validate = validate;
        }

        public IReadOnlyCollection<UsersWithAccessToItem> Ask(GetUsersWithAccessToItemsContext context)
        {
            Validate(context);
            // Must run after Validate and before the fetch. It overwrites CacheSettings on the
            // injected settings object, with null when the context has none, and the value stays
            // there after Ask returns.
            SetAccessControlCacheSettings(context);
            return GetUsersWithAccessToItems(context);
        }

        private void Validate(GetUsersWithAccessToItemsContext context)
        {
            _validate.Ask(context);
        }

        private void SetAccessControlCacheSettings(GetUsersWithAccessToItemsContext context)
        {
            _accessControlCacheSettings.CacheSettings = context.CacheSettings;
        }

        private ItemTypeInfo ItemTypeInfoByContext(GetUsersWithAccessToItemsContext context)
        {
            ItemTypeInfo result = null;

            // ItemTypeId wins when both are given. If neither is set the result stays null, a case
            // Validate has already rejected.
            if (!string.IsNullOrEmpty(context.ItemTypeId))
            {
                result = _cacheItemType.GetItemType(CriteriaType.Id, context.ItemTypeId);
            }
            else if (!string.IsNullOrEmpty(context.ItemTypeName))
            {
                result = _cacheItemType.GetItemType(CriteriaType.Name, context.ItemTypeName);
            }

            return result;
        }

        private IReadOnlyCollection<UsersWithAccessToItem> GetUsersWithAccessToItems(GetUsersWithAccessToItemsContext context)
        {
            FetchItemIdsRequest request = new FetchItemIdsRequest(
                ItemTypeInfoByContext(context),
                1,
                context.ItemIds.Count(),
                context.ItemIds,
                context.ExcludeUsersUnableToLogin);

            // The results follow the order and the set of items that FetchItemIds returns, and the
            // list is built before Ask returns.
            return _fetchPermissions.FetchItemIds(request).Select(f =>
                new UsersWithAccessToItem(f.ItemId)
                {
                    UserIdsByPermissionType =
                    {
                        { context.PermissionType, f.UserIds }
                    }
                }).ToList();
        }
    }
}
