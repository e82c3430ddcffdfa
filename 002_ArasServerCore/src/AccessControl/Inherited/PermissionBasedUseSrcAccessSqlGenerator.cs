/*
 * Produces a fixed CROSS APPLY fragment, aliased gdp, that computes each row's permission from the
 * row's own PERMISSION_ID. GenerateSql ignores both arguments and returns this fragment with a
 * column list naming gdp.id_$_permission. The fragment expects the outer query to alias its table
 * as item.
 */
using System.Collections.Generic;

namespace Aras.Server.Core.AccessControl.Inherited
{
    internal sealed class PermissionBasedUseSrcAccessSqlGenerator : IAccessSqlGenerator<EmptyAccessSqlGeneratorContext>
    {
        private const string PermissionsBasedUseSrcAccess =
@"/* Permission-based Inherited Access Control */
CROSS APPLY (
	SELECT id_$_permission = CASE
		WHEN NOT (@type = 'can_delete') AND CHARINDEX(item.PERMISSION_ID COLLATE Latin1_General_BIN2, @perms_having_can_get) > 0
			THEN 9
		ELSE (
			SELECT p
			FROM innovator.EvaluatePermissions(
				CASE WHEN @type = 'can_delete' THEN 'can_update' ELSE @type END,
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
) gdp";

        public AccessControlStatement GenerateSql(
            ItemTypeInfo itemType, 
            EmptyAccessSqlGeneratorContext context)
        {
            return new AccessControlStatement(new List<string> { "gdp.id_$_permission" }, PermissionsBasedUseSrcAccess);
        }
    }

    internal sealed class EmptyAccessSqlGeneratorContext
    {
        /// <summary>
        /// Single shared instance that carries no data, passed where a generator needs no context.
        /// </summary>
        public static EmptyAccessSqlGeneratorContext Instance { get; } = new EmptyAccessSqlGeneratorContext();
    }
}
