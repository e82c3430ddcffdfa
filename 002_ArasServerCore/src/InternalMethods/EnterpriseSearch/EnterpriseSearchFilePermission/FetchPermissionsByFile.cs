/*
 * Resolves which user ids may access files by way of the items that reference them. A paged SQL
 * query maps each requested file id to an owning item and that item's type, and the rows are
 * grouped by item type. Each group's item ids are then sent back through the root permission
 * fetcher. The user ids returned for each item are copied onto every file linked to that item,
 * together with all members of the file administrators identity.
 */
using System.Collections.Generic;
using System.Linq;
using Aras.Server.Core.InternalMethods.EnterpriseSearch.EnterpriseSearchPermissionHandler;

namespace Aras.Server.Core.InternalMethods.EnterpriseSearch.EnterpriseSearchFilePermission
{
    internal class FetchPermissionsByFile: IFetchPermissionsInternal
    {
        private readonly IDatabase _database;
        /// <summary>
        /// Root dispatcher, called again once per owning item type, so each item's permissions come
        /// from whichever fetcher the root picks for that item type.
        /// </summary>
        private readonly IFetchPermissions _fetchPermissionsRoot;
        private readonly ICacheItemType _cacheItemType;
        private readonly IItemTypeItemIdByFileIdSqlBuilder _itemTypeItemIdByFileIdSqlBuilder;
        private readonly IUserIdentityCache _userIdentityCache;


        public FetchPermissionsByFile(IDatabase database, IFetchPermissions fetchPermissionsRoot, ICacheItemType cacheItemType, IItemTypeItemIdByFileIdSqlBuilder itemTypeItemIdByFileIdSqlBuilder, IUserIdentityCache userIdentityCache)
        {
            _database = database;
            _fetchPermissionsRoot = fetchPermissionsRoot;
            _cacheItemType = cacheItemType;
            _itemTypeItemIdByFileIdSqlBuilder = itemTypeItemIdByFileIdSqlBuilder;
            _userIdentityCache = userIdentityCache;
        }
        
        /// <summary>
        /// Paging applies only to the file query; idList holds file ids, and thisItemType is not
        /// used because the item types come from the query rows.
        /// </summary>
        FetchPermissionsResult IFetchPermissionsInternal.FetchItemIds(ItemTypeInfo thisItemType, int pageBeginNumber, int pageEndNumber, IEnumerable<string> idList)
        {
            var itemFileColelction = GetItemTypeItemIdByFileId(idList, pageBeginNumber, pageEndNumber);
            return FetchIdsForFileByItemType(itemFileColelction);
        }

        private Dictionary<string, List<ItemFileMap>> GetItemTypeItemIdByFileId(IEnumerable<string> idList,
            int pageBeginNumber, int pageEndNumber)
        {
            var query = _itemTypeItemIdByFileIdSqlBuilder.GetQuery(idList, pageBeginNumber, pageEndNumber);

            var res = _database.InnDatabase.ExecuteSelectCommand(query.Sql, query.Parameters);

            var fileCollection = new Dictionary<string, List<ItemFileMap>>();
            // A null result set is treated like an empty one and yields an empty dictionary, so
            // the caller returns an empty result.
            while (res != null && !res.Eof)
            {
                var itemId = (string)res["ItemID"];
                var fileId = (string)res["FileID"];
                var itemTypeId = (string)res["ItemTypeID"];

                var fileInfo = new ItemFileMap
                {
                    FileId = fileId,
                    ItemId = itemId
                };

                // Groups rows by item type id; e.g. rows (A,F1,T), (A,F2,T), (B,F3,U) give
                // {T:[F1/A,F2/A], U:[F3/B]}, which later means two root calls.
                if (!fileCollection.TryGetValue(itemTypeId, out var itemTypeData))
                {
                    fileCollection[itemTypeId] = new List<ItemFileMap> { fileInfo };
                }
                else
                {
                    itemTypeData.Add(fileInfo);
                }

                res.MoveNext();
            }

            return fileCollection;
        }

        private FetchPermissionsResult FetchIdsForFileByItemType(Dictionary<string, List<ItemFileMap>> itemFileCollection)
        {
            var result = new FetchPermissionsResult();
            foreach (var pair in itemFileCollection)
            {
                var itemTypeId = pair.Key;
                var itemFileMap = pair.Value;
                var itemType = _cacheItemType.GetItemType(CriteriaType.Id, itemTypeId);
                var itemIdList = itemFileMap.Select(i => i.ItemId).ToList();

                // Pages 1 through Count request every id in the group at once; an item with
                // several files appears once per file in itemIdList.
                var itemPermissions = _fetchPermissionsRoot.FetchItemIds(itemType, 1, itemIdList.Count, itemIdList);

                MapItemPermissionsToResult(itemPermissions, result, itemFileMap);
            }

            return result;
        }

        private void MapItemPermissionsToResult(IEnumerable<FetchPermissionsResultItem> itemPermissions, FetchPermissionsResult result, List<ItemFileMap> itemFileMap)
        {
            // File administrators are added to every mapped file, but a file gets an entry only if
            // its item came back in itemPermissions.
            var fileAdministrators = _userIdentityCache.GetUserIdsByIdentityId(SysIdentities.FileAdministrators);
            
            foreach (var itemPermission in itemPermissions)
            {
                // Scans the whole group for each returned item, so every file of that item
                // receives the same user ids.
                var fileIds = itemFileMap.Where(r => r.ItemId == itemPermission.ItemId).Select(r => r.FileId);
                foreach (var fileId in fileIds)
                {
                    var item = result.GetOrAddItem(fileId);
                    // UserIds is filled by set union, so repeated item rows or overlapping
                    // administrators add no duplicate users.
                    item.UserIds.UnionWith(fileAdministrators);
                    item.UserIds.UnionWith(itemPermission.UserIds);
                }
            }
        }

        private struct ItemFileMap
        {
            internal string FileId { get; set; }
            internal string ItemId { get; set; }
        }
    }
}
