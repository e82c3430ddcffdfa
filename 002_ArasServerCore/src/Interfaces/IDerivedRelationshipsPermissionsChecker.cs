/*
 * Checks permissions on derived relationship items and exposes the ids excluded from those checks.
 */
using System.Collections.Generic;

namespace Aras.Server.Core.Interfaces
{
	interface IDerivedRelationshipsPermissionsChecker
	{
		void CheckPermissions(string itemTypeId, string derivedRelationshipFamilyId, string[] idList, PermissionType permissionType);
		ISet<string> GetSkipCheckPermissionIds();
	}
}
