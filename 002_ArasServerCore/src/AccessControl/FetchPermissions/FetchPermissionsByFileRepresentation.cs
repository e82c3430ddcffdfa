/*
 * Resolves read permissions for fr_Representation items from the items they belong to. A paged
 * query maps each requested representation id to an owning item id and that item's ItemType. For
 * each ItemType, the owning item ids go back through the root fetcher, and the users found for an
 * item are copied to all of its representations. Each such representation also gets the members of
 * the FileRepresentationAdmin and FileRepresentationManager identities. Representations whose
 * owning item has no entry in the root result are not in the result.
 */
namespace Aras.Server.Core.AccessControl.FetchPermissions
{
	using System.Collections.Generic;
	using System.Linq;
	using Aras.Server.Core.Abstractions;
	using Aras.Server.Core.DBClasses;
	using IDatabase = Aras.Server.Core.IDatabase;

	internal class FetchPermissionsByFileRepresentation : IFetchPermissionsInternal
	{
		private readonly IDatabase _database;
		private readonly IItemTypeItemIdByFileRepresentationIdSqlBuilder _sqlBuilder;
		private readonly IUserIdentityCache _userIdentityCache;
		private readonly ICacheItemType _cacheItemType;
		private readonly IFetchPermissions _fetchPermissionsRoot;

		public FetchPermissionsByFileRepresentation(
			IDatabase database,
			IItemTypeItemIdByFileRepresentationIdSqlBuilder sqlBuilder,
			IUserIdentityCache userIdentityCache,
			ICacheItemType cacheItemType,
			IFetchPermissions fetchPermissionsRoot)
		{
			_database = database;
			_sqlBuilder = sqlBuilder;
			_userIdentityCache = userIdentityCache;
			_cacheItemType = cacheItemType;
			_fetchPermissionsRoot = fetchPermissionsRoot;
		}

		FetchPermissionsResult IFetchPermissionsInternal.FetchItemIds(FetchItemIdsRequest fetchItemIdsRequest)
		{
			// Paging is done by the SQL builder here; the per-ItemType calls below ask for all ids
			// at once.
			var itemTypeItemIdByFileRepresentationId = 
				GetItemTypeItemIdByRepresentationId(fetchItemIdsRequest.IdList, fetchItemIdsRequest.PageBeginNumber, fetchItemIdsRequest.PageEndNumber);

			return FetchIdsForRepresentationByItemType(itemTypeItemIdByFileRepresentationId, fetchItemIdsRequest.ExcludeUsersUnableToLogon);
		}

		/// <summary>
		/// 	Returns representation ids sorted by ItemTypes
		/// </summary>
		private Dictionary<string, List<ItemRepresentationMap>> GetItemTypeItemIdByRepresentationId(
			IEnumerable<string> idList, int pageBeginNumber, int pageEndNumber)
		{
			var sqlQuery = _sqlBuilder.GetSqlQuery(idList, pageBeginNumber, pageEndNumber);
			var result = _database.InnDatabase.ExecuteSelectCommand(sqlQuery.Sql, sqlQuery.Parameters);

			var resultCollection = new Dictionary<string, List<ItemRepresentationMap>>();
			// Each row adds one (item, representation) pair to the list for its ItemType, and the
			// first row of a type creates that list.
			foreach (var record in result.Enumerate())
			{
				var itemTypeId = record.GetValue<string>("ItemTypeID");
				var itemRepresentationMap = new ItemRepresentationMap
				{
					RepresentationId = record.GetValue<string>("RepresentationID"),
					ItemId = record.GetValue<string>("ItemID")
				};

				if (!resultCollection.TryGetValue(itemTypeId, out var itemRepresentationList))
				{
					itemRepresentationList = new List<ItemRepresentationMap>();
					resultCollection[itemTypeId] = itemRepresentationList;
				}
				itemRepresentationList.Add(itemRepresentationMap);
			}

			return resultCollection;
		}

		private FetchPermissionsResult FetchIdsForRepresentationByItemType(Dictionary<string, List<ItemRepresentationMap>> itemRepresentationCollection, bool excludeUsersUnableToLogon)
		{
			var result = new FetchPermissionsResult();
			foreach (var item in itemRepresentationCollection)
			{
				var itemTypeInfo = _cacheItemType.GetItemType(CriteriaType.Id, item.Key);
				var idList = item.Value.Select(r => r.ItemId).ToList();
				// The request spans pages 1 to idList.Count, so all owning items of this type are
				// fetched in one page.
				var fetchItemIdResult = _fetchPermissionsRoot.FetchItemIds(new FetchItemIdsRequest(itemTypeInfo, 1, idList.Count, idList, excludeUsersUnableToLogon));
				MapItemPermissionsToResult(fetchItemIdResult, result, item.Value, excludeUsersUnableToLogon);
			}
			
			return result;
		}

		private void MapItemPermissionsToResult(IEnumerable<FetchPermissionsResultItem> itemPermissions, FetchPermissionsResult result, IReadOnlyCollection<ItemRepresentationMap> itemRepresentationMap, bool excludeUsersUnableToLogon)
		{
			// Both identity user sets are read once per ItemType group and use the same
			// ExcludeUsersUnableToLogon flag as the item users.
			var fileRepresentationAdminIdentityUserCollection = _userIdentityCache.GetUserIdsByIdentityId(SysIdentities.FileRepresentationAdmin, excludeUsersUnableToLogon);
			var fileRepresentationManagersIdentityUserCollection = _userIdentityCache.GetUserIdsByIdentityId(SysIdentities.FileRepresentationManager, excludeUsersUnableToLogon);
			foreach (var itemPermission in itemPermissions)
			{
				// Item A with representations R1 and R2 gives both of them the same users; a
				// representation under two items gets the union of both items' users.
				var representationIds = itemRepresentationMap.Where(r => r.ItemId == itemPermission.ItemId).Select(r => r.RepresentationId);
				foreach (var representationId in representationIds)
				{
					var fetchIdResultItem = result.GetOrAddItem(representationId);
					fetchIdResultItem.UserIds.UnionWith(fileRepresentationAdminIdentityUserCollection);
					fetchIdResultItem.UserIds.UnionWith(fileRepresentationManagersIdentityUserCollection);
					fetchIdResultItem.UserIds.UnionWith(itemPermission.UserIds);
				}
			}
		}

		/// <summary>
		/// Holds one owning item id and one representation id from a single query row.
		/// </summary>
		private class ItemRepresentationMap
		{
			public string ItemId { get; set; }
			public string RepresentationId { get; set; }
		}
	}
}
