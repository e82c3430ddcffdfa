/*
 * Fetches, for items of a single item type, the users allowed to see each item. A SQL query from a
 * builder made for that type returns rows of item id and identity id. Each identity is expanded to
 * its user ids through the identity cache, and those ids are unioned into the item's entry. The
 * filled result then goes to the MAC handler, and that same instance is returned.
 */
using System.Collections.Generic;
using Aras.Server.Core.DBClasses;
using Aras.Server.Core.InternalMethods.EnterpriseSearch.EnterpriseSearchPermissionHandler.Mac;
using Aras.Server.Core.AccessControl.RevertedSecuredFunctionSqlBuilder;

namespace Aras.Server.Core.InternalMethods.EnterpriseSearch.EnterpriseSearchPermissionHandler
{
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
		
		FetchPermissionsResult IFetchPermissionsInternal.FetchItemIds(
			ItemTypeInfo thisItemType,
			int pageBeginNumber,
			int pageEndNumber,
			IEnumerable<string> idList)
		{
			var result = FetchItemIdWithDacRbacHandling(thisItemType, pageBeginNumber, pageEndNumber, idList);

			result = FetchItemIdWithMacHandling(thisItemType, result);

			return result;
		}

		private FetchPermissionsResult FetchItemIdWithDacRbacHandling(
			ItemTypeInfo thisItemType,
			int pageBeginNumber,
			int pageEndNumber,
			IEnumerable<string> idList)
		{
			var result = new FetchPermissionsResult();
			var queryParamsHolder = GetPermissionsQuery(thisItemType, idList, pageBeginNumber, pageEndNumber);

			var sqlResultWithPermissions = _database.InnDatabase.ExecuteSelectCommand(queryParamsHolder.Sql, queryParamsHolder.Parameters);

			var resultEnumerator = sqlResultWithPermissions.Enumerate();

			foreach (var row in resultEnumerator)
			{
				var itemId = row.GetValue<string>("ID");

				var identityId = row.GetValue<string>("IdentityId");

				// Every row adds its item, even when IdentityId is null, so an item with no
				// granting identity still appears with an empty user set. Repeated rows for the
				// same item merge into one set.
				var item = result.GetOrAddItem(itemId);

				if (identityId != null)
				{
					var userIdList = _userIdentityCache.GetUserIdsByIdentityId(identityId);
					
					item.UserIds.UnionWith(userIdList);
				}
			}

			return result;
		}

		private FetchPermissionsResult FetchItemIdWithMacHandling(
			ItemTypeInfo itemType,
			FetchPermissionsResult result)
		{
			// Runs after the query step because it works on the filled result. The same instance
			// is passed back, so no new result is made here.
			_macHandler.HandleResultWithMacLogic(itemType, result);

			return result;
		}

		private Aras.Server.Core.AccessControl.FetchPermissions.SqlQuery GetPermissionsQuery(ItemTypeInfo itemType, IEnumerable<string> idList, int pageBeginNumber, int pageEndNumber)
		{
			var builder = _revertedSecuredFunctionSqlBuilderFactory.Create(itemType);
			return builder.GetQuery(itemType, idList, pageBeginNumber, pageEndNumber);
		}
	}
}
