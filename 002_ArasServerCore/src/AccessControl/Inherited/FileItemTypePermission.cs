/*
 * Supplies the fixed secured function for the File item type, returning each visible FILE row with
 * a permission value of 9. The body has no placeholders, and
 * CreateSecuredFunctionWhenAllDependsOnExist returns it unchanged. The two listed dependencies
 * cover the locator table and the container lookup that the SQL reads.
 */
using System.Collections.Generic;

namespace Aras.Server.Core.AccessControl.Inherited
{
    internal sealed class FileItemTypePermission : ItemTypePermission
    {
        private const string FileSecuredFunction = @"
SELECT 
	item.*, 
	9 as id_$_permission 
FROM innovator.[FILE] item
WHERE
	@type IN ('can_get', 'can_discover', 'show_permissions_warning') AND
	(CHARINDEX('4ACA79F318F7448A955AE595511AC789' COLLATE Latin1_General_BIN2, @identity_list) > 0
		OR EXISTS(
			SELECT locator.[ID] FROM [innovator].[FILECONTAINERLOCATOR] locator
			WHERE locator.[FILE_ID] = item.[ID] and EXISTS(
				SELECT id FROM [innovator].[GetFileContainerItem](locator.[CONTAINER_TYPE_ID], locator.[CONTAINER_ID], @type, @identity_list, @identity_list_id, @cur_user_id, @env_attrs)
			)
		)
	)
	OR
	@type IN ('can_delete') AND
	(SELECT p FROM innovator.EvaluatePermissions(@type, item.PERMISSION_ID, item.created_by_id, item.managed_by_id, item.owned_by_id, item.team_id, @identity_list, @identity_list_id, @cur_user_id, /*Creator*/ '8FE5430B42014D94AE83246F299D9CC4', /*Manager*/ '9200A800443E4A5AAA80D0BCE5760307', /*Owner*/ '538B300BB2A347F396C436E9EEE1976C')) > 1";

        private const string FileAdministratorIdentity = "4ACA79F318F7448A955AE595511AC789";

        public override string Name { get; } = "File";

        public override string InstanceData { get; } = "FILE";

        public override IReadOnlyCollection<string> DependsOn { get; } = new List<string>
        {
            "FileContainerLocator",
            "FileContainerItems"
        };

        public FileItemTypePermission(
            IDatabase database,
            ICacheItemType cacheItemType,
            ICacheProperties cacheProperties) : base(database, cacheItemType, cacheProperties)
        {
        }

        protected override SecuredFunction CreateSecuredFunctionWhenAllDependsOnExist()
        {
            return new SecuredFunction(InstanceData, FileSecuredFunction);
        }
    }
}
