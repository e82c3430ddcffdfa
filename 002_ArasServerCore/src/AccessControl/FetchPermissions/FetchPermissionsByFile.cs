/*
 * Resolves read permissions for File items through the items that hold them. A paged query maps
 * each requested file to its container items, grouped by container ItemType. Each group goes back
 * through the root fetcher for that ItemType. The users allowed on a container item are then
 * copied onto every file it holds, together with the members of the File Administrators identity.
 * Files whose container item gets no entry from the root fetcher are left out of the result.
 */
namespace Aras.Server.Core.AccessControl.FetchPermissions
{
	using System.Collections.Generic;
	using System.Linq;

	/// <summary>
	/// Handles assignment DAC permissions for fetching for the <see cref="File"/> ItemType.
	/// </summary>
	internal class FetchPermissionsByFile : IFetchPermissionsInternal
	{
		private readonly IDatabase _database;
		/// <summary>
		/// Root fetcher, called again for each container ItemType, so file permissions follow the
		/// rules of the item that holds the file.
		/// </summary>
		private readonly IFetchPermissions _fetchPermissionsRoot;
		private readonly ICacheItemType _cacheItemType;
		private readonly IItemTypeItemIdByFileIdSqlBuilder _itemTypeItemIdByFileIdSqlBuilder;
		private readonly IUserIdentityCache _userIdentityCache;

		public FetchPermissionsByFile(
			IDatabase database,
			IFetchPermissions fetchPermissionsRoot,
			ICacheItemType cacheItemType,
			IItemTypeItemIdByFileIdSqlBuilder itemTypeItemIdByFileIdSqlBuilder,
			IUserIdentityCache userIdentityCache)
		{
			_database = database;
			_fetchPermissionsRoot = fetchPermissionsRoot;
			_cacheItemType = cacheItemType;
			_itemTypeItemIdByFileIdSqlBuilder = itemTypeItemIdByFileIdSqlBuilder;
			_userIdentityCache = userIdentityCache;
		}

		FetchPermissionsResult IFetchPermissionsInternal.FetchItemIds(FetchItemIdsRequest fetchItemIdsRequest)
		{
			// Paging is applied to files in the SQL; the later root calls do no paging of their
			// own.
			var itemFileCollection = GetItemTypeItemIdByFileId(
				fetchItemIdsRequest.IdList, 
				fetchItemIdsRequest.PageBeginNumber,
				fetchItemIdsRequest.PageEndNumber);

			return FetchIdsForFileByItemType(itemFileCollection, fetchItemIdsRequest.ExcludeUsersUnableToLogon);
		}

		/// <summary>
		/// 	Returns file ids sorted by ItemTypes
		/// </summary>
		private Dictionary<string, List<ItemFileMap>> GetItemTypeItemIdByFileId(
			IEnumerable<string> idList, int pageBeginNumber, int pageEndNumber)
		{
			var sqlQuery = _itemTypeItemIdByFileIdSqlBuilder.GetQuery(idList, pageBeginNumber, pageEndNumber);
			var queryResult =  _database.InnDatabase.ExecuteSelectCommand(sqlQuery.Sql, sqlQuery.Parameters);

			var itemFileCollection = new Dictionary<string, List<ItemFileMap>>();
			
			// A null reader is treated like an empty result and gives an empty dictionary.
			while (queryResult != null && !queryResult.Eof)
			{
				var itemId = (string)queryResult["ItemID"];
				var fileId = (string)queryResult["FileID"];
				var itemTypeId = (string)queryResult["ItemTypeID"];

				var itemFileMap = new ItemFileMap
				{
					FileId = fileId,
					ItemId = itemId
				};

				// Rows are grouped by container ItemType id. A file held by two items of one type
				// adds two entries, e.g. file F in items A and B of type T gives T ->
				// [(F,A),(F,B)].
				if (!itemFileCollection.TryGetValue(itemTypeId, out var itemFileList))
				{
					itemFileCollection[itemTypeId] = new List<ItemFileMap> { itemFileMap };
				}
				else
				{
					itemFileList.Add(itemFileMap);
				}

				queryResult.MoveNext();
			}

			return itemFileCollection;
		}

		private FetchPermissionsResult FetchIdsForFileByItemType(Dictionary<string, List<ItemFileMap>> itemFileCollection, bool excludeUsersUnableToLogon)
		{
			var result = new FetchPermissionsResult();
			foreach (var item in itemFileCollection)
			{
				var itemTypeInfo = _cacheItemType.GetItemType(CriteriaType.Id, item.Key);
				var idList = item.Value.Select(r => r.ItemId).ToList();
				// Pages 1 to idList.Count ask for the whole id list as one page.
				var fetchItemIdResult = _fetchPermissionsRoot.FetchItemIds(new FetchItemIdsRequest(itemTypeInfo, 1, idList.Count, idList, excludeUsersUnableToLogon));
				MapItemPermissionsToResult(fetchItemIdResult, result, item.Value, excludeUsersUnableToLogon);
			}
			
			return result;
		}

		private void MapItemPermissionsToResult(IEnumerable<FetchPermissionsResultItem> itemPermissions, FetchPermissionsResult result, IReadOnlyCollection<ItemFileMap> itemFileMap, bool excludeUsersUnableToLogon)
		{
			// The File Administrators users are read once per ItemType group and added to every
			// file in that group that receives item permissions.
			var fileAdminIdentityUserCollectionFileId = _userIdentityCache.GetUserIdsByIdentityId(SysIdentities.FileAdministrators, excludeUsersUnableToLogon);
			foreach (var itemPermission in itemPermissions)
			{
				// Reverse lookup from item id to its files. Item A holding F1 and F2 puts A's
				// users on both, and a file in two containers gets the union of both items' users.
				var fileIds = itemFileMap.Where(r => r.ItemId == itemPermission.ItemId).Select(r => r.FileId);
				foreach (var fileId in fileIds)
				{
					var fetchIdResultItem = result.GetOrAddItem(fileId);
					fetchIdResultItem.UserIds.UnionWith(fileAdminIdentityUserCollectionFileId);
					fetchIdResultItem.UserIds.UnionWith(itemPermission.UserIds);
				}
			}
		}

		/// <summary>
		/// Pairs one file id with one container item id; one file can produce several pairs.
		/// </summary>
		private struct ItemFileMap
		{
			internal string FileId { get; set; }
			internal string ItemId  { get; set; }
		}
	}
}
