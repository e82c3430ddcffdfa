/*
 * Fetches permissions for relationship ItemTypes whose access comes from their source item. A
 * query maps each requested relationship id to its source ids. The distinct source ids are fetched
 * through the root fetcher for the source ItemType, and each relationship gets the union of its
 * sources' users. MAC logic for the relationship ItemType runs last on the merged result.
 * Subclasses can change which ItemType counts as the source.
 */
namespace Aras.Server.Core.AccessControl.FetchPermissions
{
	using System;
	using System.Collections.Generic;
	using System.Linq;
	using Aras.Server.Core.AccessControl.FetchPermissions.Mac;
	using Aras.Server.Core.AccessControl.FetchPermissions.SrcAccess;

	/// <summary>
	/// Handles assignment DAC permissions for fetching for the relationship ItemType with source access.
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

		FetchPermissionsResult IFetchPermissionsInternal.FetchItemIds(FetchItemIdsRequest fetchItemIdsRequest)
		{
			// A null id list becomes an empty list before it reaches the query context.
			var thisIdList = fetchItemIdsRequest.IdList ?? new List<string>();
			var sourceItemType = GetSourceTypeByItemType(fetchItemIdsRequest.ItemType);
			var itemsSourceTypeQueryContext = new ItemsSourceTypeQueryContext(
				thisIdList, 
				fetchItemIdsRequest.ItemType, 
				sourceItemType,
				fetchItemIdsRequest.PageBeginNumber,
				fetchItemIdsRequest.PageEndNumber);
			
			var itemIdSourceIdCollection = _itemsSourceTypeQuery.Ask(itemsSourceTypeQueryContext);

			// Source ids are flattened and deduplicated, e.g. {R1:[S1,S2], R2:[S1]} gives [S1,S2].
			var sourceIdList = itemIdSourceIdCollection.SelectMany(i => i.Value).Distinct().ToList();
			// With no source ids, the root is not called, MAC logic is skipped and the result is
			// empty, even for relationships the query returned with empty source sets.
			if (!sourceIdList.Any())
			{
				return new FetchPermissionsResult();
			}

			// Source items are fetched as a single page, from 1 to the count of distinct ids; the
			// request's page bounds went to the source query instead.
			var fetchSourceItemIdResult = (FetchPermissionsResult) _fetchPermissionsRoot.FetchItemIds(new FetchItemIdsRequest(sourceItemType, 1, sourceIdList.Count, sourceIdList, fetchItemIdsRequest.ExcludeUsersUnableToLogon));
			var fetchIdResult = MergeSourceItemsToOriginItemsResults(itemIdSourceIdCollection, fetchSourceItemIdResult);
			
			_macHandler.HandleResultWithMacLogic(fetchItemIdsRequest.ItemType, fetchIdResult);
			return fetchIdResult;
		}

		/// <summary>
		/// By default the source ItemType is found by id from SourceIdIfRelationship.
		/// </summary>
		protected virtual ItemTypeInfo GetSourceTypeByItemType(ItemTypeInfo thisItemType)
		{
			return _cacheItemType.GetItemType(CriteriaType.Id, thisItemType.SourceIdIfRelationship);
		}

		private static FetchPermissionsResult MergeSourceItemsToOriginItemsResults(
			IReadOnlyDictionary<string, ISet<string>> itemIdSourceIdCollection,
			FetchPermissionsResult sourceWithPermissionResult)
		{
			var result = new FetchPermissionsResult();
	
			foreach (var pair in itemIdSourceIdCollection)
			{
				// Every relationship returned by the query gets an entry, even one that ends up
				// with no users.
				var fetchIdResultItem = result.GetOrAddItem(pair.Key);

				foreach (var sourceId in pair.Value)
				{
					// For a source the root returned nothing for, GetOrAddItem gives an empty set,
					// so that source adds no users. It also adds that empty entry to the source
					// result.
					var userIds = sourceWithPermissionResult.GetOrAddItem(sourceId).UserIds;
					fetchIdResultItem.UserIds.UnionWith(userIds);
				}
			}
			return result;
		}
	}
}
