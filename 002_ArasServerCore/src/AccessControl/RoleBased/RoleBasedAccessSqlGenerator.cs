/*
 * Supplies a fixed role-based fragment: a CROSS APPLY aliased rbac that computes id_$_permission
 * for each item row and is exposed as column rbac.id_$_permission. The itemType and context
 * arguments are not read, so every item type gets the same SQL.
 */
using System.Collections.Generic;
using Aras.Server.Core.AccessControl.Inherited;

namespace Aras.Server.Core.AccessControl.RoleBased;

internal sealed class RoleBasedAccessSqlGenerator : IAccessSqlGenerator<EmptyAccessSqlGeneratorContext>
{
    private const string RoleBasedAccessEvaluatingSql =
@"/* Role-based access control */
CROSS APPLY (
	SELECT id_$_permission = CASE
		WHEN CHARINDEX(item.PERMISSION_ID COLLATE Latin1_General_BIN2, @perms_having_can_get) > 0 THEN 9
		ELSE (SELECT p FROM innovator.EvaluatePermissions(
			@type,
			item.PERMISSION_ID,
			item.created_by_id,
			item.managed_by_id,
			item.owned_by_id,
			item.team_id,
			@identity_list,
			@identity_list_id,
			@cur_user_id,
			/*Creator*/ '8FE5430B42014D94AE83246F299D9CC4',
			/*Manager*/ '9200A800443E4A5AAA80D0BCE5760307',
			/*Owner*/ '538B300BB2A347F396C436E9EEE1976C'))
	END
) rbac";
    public AccessControlStatement GenerateSql(
        ItemTypeInfo itemType,
        EmptyAccessSqlGeneratorContext context)
    {
        return new AccessControlStatement(
            new List<string>
            {
                "rbac.id_$_permission"
            },
            RoleBasedAccessEvaluatingSql);
    }
}
