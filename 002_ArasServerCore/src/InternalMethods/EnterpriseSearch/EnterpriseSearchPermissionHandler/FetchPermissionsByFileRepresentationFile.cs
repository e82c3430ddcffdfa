/*
 * Handles fr_RepresentationFile items by reusing the source-access logic with the source type
 * fixed to fr_Representation. Each representation file therefore takes the permissions of its
 * linked representations, and MAC logic then runs on the merged result.
 */
using System.Collections.Generic;
using Aras.Server.Core.AccessControl.Mandatory.Queries;
using Aras.Server.Core.InternalMethods.EnterpriseSearch.EnterpriseSearchPermissionHandler.Mac;

namespace Aras.Server.Core.InternalMethods.EnterpriseSearch.EnterpriseSearchPermissionHandler
{
	internal class FetchPermissionsByFileRepresentationFile : FetchPermissionsBySrcAccessItemType
	{
		private readonly ICacheItemType _cacheItemType;

		public FetchPermissionsByFileRepresentationFile(
			ICacheItemType cacheItemType,
			IQuery<ItemsSourceTypeQueryContext, IReadOnlyDictionary<string, ISet<string>>> itemsSourceTypeQuery,
			IMacHandler macHandler,
			IFetchPermissions fetchPermissionsRoot)
			: base(cacheItemType, itemsSourceTypeQuery, macHandler, fetchPermissionsRoot)
		{
			_cacheItemType = cacheItemType;
		}

		protected override ItemTypeInfo GetSourceTypeByItemType(ItemTypeInfo thisItemType)
		{
			// Ignores the type passed in and does the name lookup on every call.
			return _cacheItemType.GetItemType(CriteriaType.Name, "fr_Representation");
		}
	}
}
