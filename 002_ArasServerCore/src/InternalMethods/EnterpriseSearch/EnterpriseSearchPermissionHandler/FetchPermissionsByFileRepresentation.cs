/*
 * Works out which users may see each file representation by linking it to the items that contain
 * its source file. One paged query returns representation, item and item type ids, and the rows
 * are grouped by item type. Each group's item ids go back through the root permission fetcher.
 * Each item's users are then copied onto every representation linked to it, together with the
 * members of the file representation admin and manager identities.
 */
using System.Collections.Generic;
using System.Linq;
using Aras.Server.Core.DBClasses;

namespace Aras.Server.Core.InternalMethods.EnterpriseSearch.EnterpriseSearchPermissionHandler
{
	internal class FetchPermissionsByFileRepresentation : IFetchPermissionsInternal
	{
		private readonly IDatabase _database;
		private readonly IItemTypeItemIdByFileRepresentationIdSqlBuilder _sqlBuilder;
		private readonly IUserIdentityCache _userIdentityCache;
		private readonly ICacheItemType _cacheItemType;
		/// <summary>
		/// Called back once for each item type found, to get the permissions of the items that
		/// contain the representations' source files.
		/// </summary>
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

		FetchPermissionsResult IFetchPermissionsInternal.FetchItemIds(
			ItemTypeInfo thisItemType,
			int pageBeginNumber,
			int pageEndNumber,
			IEnumerable<string> idList)
		{
			var itemRepresentationCollection = GetItemTypeItemIdByRepresentationId(idList, pageBeginNumber, pageEndNumber);

			var result = FetchIdsForRepresentationByItemType(
				itemRepresentationCollection);

			return result;
		}

		/// <summary>
		/// Runs the paged query and groups its rows by ItemTypeID, keeping each row's item and
		/// representation id. For example, rows (T1,I1,R1), (T2,I2,R1) and (T1,I3,R2) give T1 →
		/// [I1/R1, I3/R2] and T2 → [I2/R1]. A query with no rows gives an empty dictionary.
		/// </summary>
		private Dictionary<string, List<ItemRepresentationMap>> GetItemTypeItemIdByRepresentationId(
			IEnumerable<string> idList,
			int pageBeginNumber,
			int pageEndNumber)
		{
			var queryParamsHolder = _sqlBuilder.GetSqlQuery(
				idList,
				pageBeginNumber,
				pageEndNumber);

			var queryResult = _database.InnDatabase.ExecuteSelectCommand(queryParamsHolder.Sql, queryParamsHolder.Parameters);

			var itemRepresentationQueryResult = new Dictionary<string, List<ItemRepresentationMap>>();

			foreach (var row in queryResult.Enumerate())
			{
				var itemTypeId = row.GetValue<string>("ItemTypeID");

				var itemRepresentationMap = new ItemRepresentationMap
				{
					RepresentationId = row.GetValue<string>("RepresentationID"),
					ItemId = row.GetValue<string>("ItemID")
				};

				if (!itemRepresentationQueryResult.TryGetValue(
					itemTypeId,
					out var itemRepresentationItemCollection))
				{
					itemRepresentationItemCollection = new List<ItemRepresentationMap>();
					itemRepresentationQueryResult[itemTypeId] = itemRepresentationItemCollection;
				}

				itemRepresentationItemCollection.Add(itemRepresentationMap);
			}

			return itemRepresentationQueryResult;
		}

		private FetchPermissionsResult FetchIdsForRepresentationByItemType(
			Dictionary<string, List<ItemRepresentationMap>> itemRepresentationCollection)
		{
			var result = new FetchPermissionsResult();

			foreach (var item in itemRepresentationCollection)
			{
				var itemType = _cacheItemType.GetItemType(CriteriaType.Id, item.Key);

				var itemIdList = item.Value // List<ItemRepresentationMap>
					.Select(r => r.ItemId)
					.ToList();

				// The page runs from 1 to the list length, so the group's item ids go in a single
				// request. The list can repeat an id when several representations share one item.
				var itemPermissions = _fetchPermissionsRoot.FetchItemIds(itemType, 1, itemIdList.Count, itemIdList);

				MapItemPermissionsToResult(itemPermissions, result, item.Value);
			}

			return result;
		}

		private void MapItemPermissionsToResult(
			IEnumerable<FetchPermissionsResultItem> itemPermissions,
			FetchPermissionsResult result,
			List<ItemRepresentationMap> itemRepresentationMap)
		{
			// These users are looked up again for each item type group and are added to every
			// representation that gets an entry.
			var frRepresenationAdminUserIds = _userIdentityCache.GetUserIdsByIdentityId(SysIdentities.FileRepresentationAdmin);
			var frRepresenationManagerUserIds = _userIdentityCache.GetUserIdsByIdentityId(SysIdentities.FileRepresentationManager);

			foreach (var itemPermission in itemPermissions)
			{
				// A representation gets an entry only if the root result contains its item. When
				// one item maps to several representations, each of them receives the same users.
				var representationIdList = itemRepresentationMap
					.Where(r => r.ItemId == itemPermission.ItemId)
					.Select(r => r.RepresentationId);

				foreach (var representationId in representationIdList)
				{
					var repItemPermission = result.GetOrAddItem(representationId);

					repItemPermission.UserIds.UnionWith(frRepresenationAdminUserIds);
					repItemPermission.UserIds.UnionWith(frRepresenationManagerUserIds);

					repItemPermission.UserIds.UnionWith(itemPermission.UserIds);
				}
			}
		}


		private class ItemRepresentationMap
		{
			public string ItemId { get; set; }
			public string RepresentationId { get; set; }
		}
	}
}
