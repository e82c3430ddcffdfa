/*
 * Fallback fetcher for ItemTypes without special handling. It runs one SQL query, built by a
 * factory chosen for the ItemType, which returns item ids together with the identities granted
 * access. Each identity is expanded into user ids through the identity cache, and the users are
 * gathered per item. The MAC handler then works on that result before it is returned, so MAC rules
 * run after the DAC/RBAC step.
 */
namespace Aras.Server.Core.AccessControl.FetchPermissions
{
	using System.Collections.Generic;
	using Aras.Server.Core.AccessControl.FetchPermissions.Mac;
	using Aras.Server.Core.AccessControl.RevertedSecuredFunctionSqlBuilder;
	using Aras.Server.Core.DBClasses;

	/// <summary>
	/// Performs fetching without ItemType-specific logic.
	/// </summary>
	internal class FetchPermissionsByItemType : IFetchPermissionsInternal
	{
		private readonly IDatabase _database;
		private readonly IRevertedSecuredFunctionSqlBuilderFactory _revertedSecuredFunctionSqlBuilderFactory;
		private readonly IMacHandler _macHandler;
		private readonly IUserIdentityCache _userIdentityCache;

		public FetchPermissionsByItemType(
			IDatabase database,
			IRevertedSecuredFunctionSqlBuilderFactory revertedSecuredFunctionSqlBuilderFactory,
			IMacHandler macHandler,
			IUserIdentityCache userIdentityCache)
		{
			_database = database;
			_revertedSecuredFunctionSqlBuilderFactory = revertedSecuredFunctionSqlBuilderFactory;
			_macHandler = macHandler;
			_userIdentityCache = userIdentityCache;
		}

		FetchPermissionsResult IFetchPermissionsInternal.FetchItemIds(FetchItemIdsRequest fetchItemIdsRequest)
		{
			// The order matters: the MAC handler receives the already filled result and changes it
			// in place.
			var fetchItemIdResult = FetchItemIdWithDacRbacHandling(fetchItemIdsRequest);
			return FetchItemIdWithMacHandling(fetchItemIdsRequest.ItemType, fetchItemIdResult);
		}

		private FetchPermissionsResult FetchItemIdWithDacRbacHandling(FetchItemIdsRequest fetchItemIdsRequest)
		{
			var fetchItemIdResult = new FetchPermissionsResult();
			var sqlCommand = GetPermissionsQuery(fetchItemIdsRequest.ItemType, fetchItemIdsRequest.IdList, fetchItemIdsRequest.PageBeginNumber, fetchItemIdsRequest.PageEndNumber);
			var permissions = _database.InnDatabase.ExecuteSelectCommand(sqlCommand.Sql, sqlCommand.Parameters);
			// The query can return several rows per item, one per identity, and GetOrAddItem
			// merges them. E.g. rows (X, I1) and (X, I2) give X the union of the users of I1 and
			// I2.
			foreach (var permission in permissions.Enumerate())
			{
				var resultItemId = permission.GetValue<string>("ID");
				var identityId = permission.GetValue<string>("IdentityId");

				var fetchIdResultItem = fetchItemIdResult.GetOrAddItem(resultItemId);
				// A row with a null IdentityId still adds the item, so the item is present in the
				// result with an empty user set.
				if (identityId != null)
				{
					var userIdentityCollection = _userIdentityCache.GetUserIdsByIdentityId(identityId, fetchItemIdsRequest.ExcludeUsersUnableToLogon);
					fetchIdResultItem.UserIds.UnionWith(userIdentityCollection);
				}
			}

			return fetchItemIdResult;
		}

		private FetchPermissionsResult FetchItemIdWithMacHandling(ItemTypeInfo itemType, FetchPermissionsResult result)
		{
			_macHandler.HandleResultWithMacLogic(itemType, result);
			return result;
		}

		private SqlQuery GetPermissionsQuery(ItemTypeInfo itemType, IEnumerable<string> idList, int pageBeginNumber, int pageEndNumber)
		{
			// A new builder is taken from the factory on each call, chosen by the ItemType.
			return _revertedSecuredFunctionSqlBuilderFactory.Create(itemType).GetQuery(itemType, idList, pageBeginNumber, pageEndNumber);
		}
	}
}
