using System.Linq;
using System.Collections.Generic;
using Aras.Server.Core.Interfaces;
using Aras.Server.Core.AccessControl.Mandatory.Queries;
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Core.AccessControl.Domain
{
	/// <summary>
	/// Checks permissions on items of types governed by derived relationships, skipping ids
	/// registered as already cleared.
	/// </summary>
	class PermissionsChecker : IDerivedRelationshipsPermissionsChecker
	{
		private readonly ICacheItemType _cacheItemType;
		private readonly IErrorLookup _errLookup;
		private readonly HashSet<string> _skipCheckPermissionIds;
		private readonly IQuery<DerivedRelationshipInfoUnderDomainAccessControlContext, List<DerivedRelationshipInfo>> _derivedRelationshipInfoUnderDomainAccessControlQuery;
		private readonly IPermissions _permissions;

		internal PermissionsChecker(IPermissions permissions, ICacheItemType cacheItemType, IQuery<DerivedRelationshipInfoUnderDomainAccessControlContext, List<DerivedRelationshipInfo>> derivedRelationshipInfoUnderDomainAccessControlQuery, IErrorLookup errLookup)
		{
			_permissions = permissions;
			_cacheItemType = cacheItemType;
			_derivedRelationshipInfoUnderDomainAccessControlQuery = derivedRelationshipInfoUnderDomainAccessControlQuery;
			_errLookup = errLookup;
			_skipCheckPermissionIds = new HashSet<string>();
		}

		/// <summary>
		/// Does nothing when the item type has no derived relationship info or every id is in the
		/// skip set; derivedRelationshipFamilyId is not used here.
		/// </summary>
		public void CheckPermissions(string itemTypeId, string derivedRelationshipFamilyId, string[] idList,
			PermissionType permissionType)
		{
			var derivedRelationshipInfos =
				_derivedRelationshipInfoUnderDomainAccessControlQuery.Ask(
					new DerivedRelationshipInfoUnderDomainAccessControlContext(itemTypeId));

			if (derivedRelationshipInfos == null || !derivedRelationshipInfos.Any())
			{
				return;
			}

			// Ids already registered through AddToSkipCheckPermissionIds are not checked again.
			idList = idList.Except(_skipCheckPermissionIds).ToArray();
			if (!idList.Any())
			{
				return;
			}

			var itemType = _cacheItemType.GetItemType(CriteriaType.ById, itemTypeId);
			try
			{
				_permissions.CheckPermissions(itemType, idList, permissionType);
			}
			catch (InsufficientPermissionsException ipex)
			{
				throw new InnovatorServerException(_errLookup.Lookup("dr_InsufficientPermissionsException", permissionType.ToString()), ipex);
			}
		}

		/// <summary>
		/// Ids accumulate for the life of this checker; duplicates are ignored by the set.
		/// </summary>
		internal void AddToSkipCheckPermissionIds(IEnumerable<string> ids)
		{
			_skipCheckPermissionIds.UnionWith(ids);
		}

		/// <summary>
		/// Returns a copy so callers cannot change the internal skip set.
		/// </summary>
		public ISet<string> GetSkipCheckPermissionIds()
		{
			return new HashSet<string>(_skipCheckPermissionIds);
		}
	}
}
