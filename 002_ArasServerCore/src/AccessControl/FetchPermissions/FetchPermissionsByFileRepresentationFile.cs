/*
 * Fetches permissions for fr_RepresentationFile items through the source-access logic of its base
 * class, with the source ItemType fixed to fr_Representation. A representation file's users are
 * therefore those found for its representation.
 */
namespace Aras.Server.Core.AccessControl.FetchPermissions
{
	using System.Collections.Generic;
	using Aras.Server.Core.AccessControl.FetchPermissions.Mac;
	using Aras.Server.Core.AccessControl.FetchPermissions.SrcAccess;

	/// <summary>
	/// Handles assignment DAC permissions for fetching for the fr_RepresentationFile ItemType.
	/// </summary>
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

		/// <summary>
		/// Ignores the given ItemType and its SourceIdIfRelationship; the lookup is by name, not by
		/// id.
		/// </summary>
		protected override ItemTypeInfo GetSourceTypeByItemType(ItemTypeInfo thisItemType)
		{
			return _cacheItemType.GetItemType(CriteriaType.Name, "fr_Representation");
		}
	}
}
