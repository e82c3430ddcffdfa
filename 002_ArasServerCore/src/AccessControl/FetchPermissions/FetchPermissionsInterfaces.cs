/*
 * Declares the fetch-permissions pipeline. A root fetcher returns result items, and an internal
 * fetcher returns a full result. A factory builds an internal fetcher for an item type from that
 * item type and the root. Two SQL builders page id lookups between a begin and an end number.
 */
using System.Collections.Generic;

namespace Aras.Server.Core.AccessControl.FetchPermissions
{
	internal interface IFetchPermissions
	{
		IReadOnlyCollection<FetchPermissionsResultItem> FetchItemIds(FetchItemIdsRequest fetchItemIdsRequest);
	}

	internal interface IFetchPermissionsInternal
	{
		FetchPermissionsResult FetchItemIds(FetchItemIdsRequest fetchItemIdsRequest);
	}

	internal interface IFetchPermissionsInternalFactory
	{
		IFetchPermissionsInternal Create(ItemTypeInfo thisItemType, IFetchPermissions fetchPermissionsRoot);
	}

	internal interface IItemTypeItemIdByFileIdSqlBuilder
	{
		SqlQuery GetQuery(IEnumerable<string> idList, int pageBeginNumber, int pageEndNumber);
	}

	internal interface IItemTypeItemIdByFileRepresentationIdSqlBuilder
	{
		SqlQuery GetSqlQuery(IEnumerable<string> idList, int pageBeginNumber, int pageEndNumber);
	}
}
