/*
 * Chooses the fetcher for one ItemType and gives it the shared services it needs. File,
 * fr_RepresentationFile and fr_Representation are matched by name, ignoring case, and each gets
 * its own fetcher. Other relationship ItemTypes that use source access get the source-access
 * fetcher, and all remaining ItemTypes fall back to the direct fetcher. Each call creates a new
 * fetcher instance.
 */
namespace Aras.Server.Core.AccessControl.FetchPermissions
{
	using System;
	using System.Collections.Generic;
	using Aras.Server.Core.AccessControl.FetchPermissions.Mac;
	using Aras.Server.Core.AccessControl.FetchPermissions.SrcAccess;
	using Aras.Server.Core.AccessControl.RevertedSecuredFunctionSqlBuilder;

	internal class FetchPermissionsInternalFactory : IFetchPermissionsInternalFactory
	{
		private readonly IDatabase _database;
		private readonly ICacheItemType _cacheItemType;
		private readonly IUserIdentityCache _userIdentityCache;
		private readonly IRevertedSecuredFunctionSqlBuilderFactory _revertedSecuredFunctionSqlBuilderFactory;
		private readonly IQuery<ItemsSourceTypeQueryContext, IReadOnlyDictionary<string, ISet<string>>> _itemsSourceTypeQuery;
		private readonly IMacHandler _macHandler;
		private readonly IItemTypeItemIdByFileIdSqlBuilder _itemTypeItemIdByFileIdSqlBuilder;
		private readonly IItemTypeItemIdByFileRepresentationIdSqlBuilder _itemTypeItemIdByFileRepresentationIdSqlBuilder;

		public FetchPermissionsInternalFactory(
			IDatabase database,
			ICacheItemType cacheItemType,
			IUserIdentityCache userIdentityCache,
			IRevertedSecuredFunctionSqlBuilderFactory revertedSecuredFunctionSqlBuilderFactory,
			IQuery<ItemsSourceTypeQueryContext, IReadOnlyDictionary<string, ISet<string>>> itemsSourceTypeQuery,
			IMacHandler macHandler,
			IItemTypeItemIdByFileIdSqlBuilder itemTypeItemIdByFileIdSqlBuilder,
			IItemTypeItemIdByFileRepresentationIdSqlBuilder itemTypeItemIdByFileRepresentationIdSqlBuilder)
		{
			_database = database;
			_cacheItemType = cacheItemType;
			_userIdentityCache = userIdentityCache;
			_revertedSecuredFunctionSqlBuilderFactory = revertedSecuredFunctionSqlBuilderFactory;
			_itemsSourceTypeQuery = itemsSourceTypeQuery;
			_macHandler = macHandler;
			_itemTypeItemIdByFileIdSqlBuilder = itemTypeItemIdByFileIdSqlBuilder;
			_itemTypeItemIdByFileRepresentationIdSqlBuilder = itemTypeItemIdByFileRepresentationIdSqlBuilder;
		}

		/// <summary>
		/// fetchPermissionsRoot is passed on so that a fetcher can ask for the permissions of
		/// another ItemType, such as a container or source item.
		/// </summary>
		public IFetchPermissionsInternal Create(ItemTypeInfo thisItemType, IFetchPermissions fetchPermissionsRoot)
		{
			// The name checks come first, so these three ItemTypes take their own path even if
			// IsRelationshipAndUseSrcAccess is set.
			if (string.Equals(thisItemType.Name, "File", StringComparison.OrdinalIgnoreCase))
			{
				return new FetchPermissionsByFile(_database, fetchPermissionsRoot, _cacheItemType, _itemTypeItemIdByFileIdSqlBuilder, _userIdentityCache);
			}

			if (string.Equals(thisItemType.Name, "fr_RepresentationFile", StringComparison.OrdinalIgnoreCase))
			{
				return new FetchPermissionsByFileRepresentationFile(
					_cacheItemType,
					_itemsSourceTypeQuery,
					_macHandler,
					fetchPermissionsRoot);
			}

			if (string.Equals(thisItemType.Name, "fr_Representation", StringComparison.OrdinalIgnoreCase))
			{
				return new FetchPermissionsByFileRepresentation(
					_database,
					_itemTypeItemIdByFileRepresentationIdSqlBuilder,
					_userIdentityCache,
					_cacheItemType, 
					fetchPermissionsRoot);
			}

			// Reached only for names not matched above.
			if (thisItemType.IsRelationshipAndUseSrcAccess)
			{
				return new FetchPermissionsBySrcAccessItemType(
					_cacheItemType,
					_itemsSourceTypeQuery,
					_macHandler,
					fetchPermissionsRoot);
			}

			// This fetcher gets no root reference and makes no further root calls; it reads
			// permissions straight from the database.
			return new FetchPermissionsByItemType(
				_database,
				_revertedSecuredFunctionSqlBuilderFactory,
				_macHandler,
				_userIdentityCache);
		}
	}
}
