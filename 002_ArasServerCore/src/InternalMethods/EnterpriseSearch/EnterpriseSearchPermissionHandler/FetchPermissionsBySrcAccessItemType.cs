/*
 * Gets permissions for items that take their access from related source items. The query object
 * maps each requested item id to a set of source ids. The distinct source ids are fetched through
 * the root fetcher as items of the source type. Each origin item then gets the union of its
 * sources' users, and MAC logic for the origin type is applied last. The source type comes from a
 * virtual method that subclasses can replace.
 */
using System.Collections.Generic;
using System.Linq;
using Aras.Server.Core.AccessControl.Mandatory.Queries;
using Aras.Server.Core.InternalMethods.EnterpriseSearch.EnterpriseSearchPermissionHandler.Mac;

namespace Aras.Server.Core.InternalMethods.EnterpriseSearch.EnterpriseSearchPermissionHandler
{
	/// <summary>
	///		Fetch permission by source item`s id for relationship log with use_src_access equals true.
	/// </summary>
	internal class FetchPermissionsBySrcAccessItemType : IFetchPermissionsInternal
	{
		private readonly ICacheItemType _cacheItemType;
		private readonly IQuery<ItemsSourceTypeQueryContext, IReadOnlyDictionary<string, ISet<string>>> _itemsSourceTypeQuery;
		private readonly IMacHandler _macHandler;
		private readonly IFetchPermissions _fetchPermissionsRoot;

		public FetchPermissionsBySrcAccessItemType(
			ICacheItemType cacheItemType,
			IQuery<ItemsSourceTypeQueryContext, IReadOnlyDictionary<string, ISet<string>>> itemsSourceTypeQuery,
			IMacHandler macHandler,
			IFetchPermissions fetchPermissionsRoot)
		{
			_cacheItemType = cacheItemType;
			_itemsSourceTypeQuery = itemsSourceTypeQuery;
			_macHandler = macHandler;
			_fetchPermissionsRoot = fetchPermissionsRoot;
		}

		FetchPermissionsResult IFetchPermissionsInternal.FetchItemIds(
			ItemTypeInfo thisItemType,
			int pageBeginNumber,
			int pageEndNumber,
			IEnumerable<string> idList)
		{
			var idListToUse = idList;
			// A null id list becomes an empty list, so the query context never holds null.
			if (idList == null)
			{
				idListToUse = new List<string>();
			}

			var itemRelationshipType = GetSourceTypeByItemType(thisItemType);

			var query = new ItemsSourceTypeQueryContext(idListToUse, thisItemType, itemRelationshipType, pageBeginNumber, pageEndNumber);
			var itemIdSourceIdCollection = _itemsSourceTypeQuery.Ask(query);

			var sourceIdList = itemIdSourceIdCollection
				.SelectMany(i => i.Value)
				.Distinct()
				.ToList();

			// When there are no source ids at all, an empty result is returned and MAC logic is
			// skipped.
			if (!sourceIdList.Any())
			{
				return new FetchPermissionsResult();
			}

			// The source ids go out as one page running from 1 to their count. The value returned
			// is then cast to FetchPermissionsResult, which throws InvalidCastException for any
			// other type.
			var rawSourceItemTypePermissions =
				_fetchPermissionsRoot.FetchItemIds(itemRelationshipType, 1, sourceIdList.Count, sourceIdList);

			// We should map source item results to origin item results
			var sourceItemTypePermissions = (FetchPermissionsResult)rawSourceItemTypePermissions;

			var originPermissions = MergeSourceItemsToOriginItemsResults(itemIdSourceIdCollection, sourceItemTypePermissions);

			_macHandler.HandleResultWithMacLogic(thisItemType, originPermissions);

			return originPermissions;
		}

		protected virtual ItemTypeInfo GetSourceTypeByItemType(ItemTypeInfo thisItemType)
		{
			var itemRelationshipType = _cacheItemType.GetItemType(
				CriteriaType.Id,
				thisItemType.SourceIdIfRelationship);
			
			return itemRelationshipType;
		}

		/// <summary>
		/// For example, item I1 with sources S1 {u1,u2} and S2 {u2,u3} ends with {u1,u2,u3}. A
		/// source missing from the fetched result adds no users, but GetOrAddItem leaves an empty
		/// entry for it in that result.
		/// </summary>
		private static FetchPermissionsResult MergeSourceItemsToOriginItemsResults(
			IReadOnlyDictionary<string, ISet<string>> itemIdSourceIdCollection,
			FetchPermissionsResult sourceWithPermissionResult)
		{
			var result = new FetchPermissionsResult();
			foreach (var pair in itemIdSourceIdCollection)
			{
				var itemId = pair.Key;

				var sourceIdCollection = pair.Value;
				
				var originItem = result.GetOrAddItem(itemId);

				foreach (var sourceId in sourceIdCollection)
				{
					var userIdCollection = sourceWithPermissionResult
						.GetOrAddItem(sourceId)
						.UserIds;

					originItem.UserIds.UnionWith(userIdCollection);
				}
			}

			return result;
		}
	}
}
