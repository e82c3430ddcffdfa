/*
 * Picks the permission fetcher for an item type. Names are compared case-insensitively in a fixed
 * order: File, fr_RepresentationFile and fr_Representation each get their own handler. After that,
 * a relationship type that uses source access gets the source-access handler, and every other type
 * gets the direct per-type query handler. The root fetcher passed to Create goes to the handlers
 * that call back into it for related items.
 */
using System;
using System.Collections.Generic;
using Aras.Server.Core.AccessControl.Mandatory.Queries;
using Aras.Server.Core.InternalMethods.EnterpriseSearch.EnterpriseSearchFilePermission;
using Aras.Server.Core.InternalMethods.EnterpriseSearch.EnterpriseSearchPermissionHandler.Mac;
using Aras.Server.Core.AccessControl.RevertedSecuredFunctionSqlBuilder;

namespace Aras.Server.Core.InternalMethods.EnterpriseSearch.EnterpriseSearchPermissionHandler
{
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
			ICacheInnovatorVariables cacheInnovatorVariables,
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
		/// Builds a new handler on each call. The name checks come before the relationship check,
		/// so a named type gets its own handler even if it also uses source access.
		/// </summary>
		public IFetchPermissionsInternal Create(ItemTypeInfo thisItemType, IFetchPermissions fetchPermissionsRoot)
		{
			if (string.Equals(
				thisItemType.Name,
				"File",
				StringComparison.OrdinalIgnoreCase))
			{
				return new FetchPermissionsByFile(_database, fetchPermissionsRoot, _cacheItemType, _itemTypeItemIdByFileIdSqlBuilder, _userIdentityCache);
			}

			if (string.Equals(
				thisItemType.Name,
				"fr_RepresentationFile",
				StringComparison.OrdinalIgnoreCase))
			{
				// Unlike the fr_Representation handler, this one uses no database or SQL builder
				// and reads source links through the shared query object.
				return new FetchPermissionsByFileRepresentationFile(
					_cacheItemType,
					_itemsSourceTypeQuery,
					_macHandler,
					fetchPermissionsRoot);
			}

			if (string.Equals(
				thisItemType.Name,
				"fr_Representation",
				StringComparison.OrdinalIgnoreCase))
			{
				return new FetchPermissionsByFileRepresentation(
					_database,
					_itemTypeItemIdByFileRepresentationIdSqlBuilder,
					_userIdentityCache,
					_cacheItemType, 
					fetchPermissionsRoot);
			}

			if (thisItemType.IsRelationshipAndUseSrcAccess)
			{
				return new FetchPermissionsBySrcAccessItemType(_cacheItemType, _itemsSourceTypeQuery, _macHandler, fetchPermissionsRoot);
			}

			// Any type that matches none of the checks gets this handler, which queries the type's
			// own permissions and applies MAC logic. It does not receive the root fetcher.
			return new FetchPermissionsByItemType(
				_database,
				_revertedSecuredFunctionSqlBuilderFactory,
				_macHandler,
				_userIdentityCache);
		}
	}
}
