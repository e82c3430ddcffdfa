/*
 * Supplies the secured function for fr_Representation, granting access from identity membership
 * and from the containers of the represented file. Every returned row gets a fixed value of 9. The
 * body is built once, when the type is initialized, with SysIdentities values interpolated, and
 * each CreateSecuredFunctionWhenAllDependsOnExist call reuses it.
 */
using System.Collections.Generic;

namespace Aras.Server.Core.AccessControl.Inherited
{
    internal sealed class FileRepresentationItemTypePermission : ItemTypePermission
    {
        public override string Name { get; } = "fr_Representation";

        public override string InstanceData { get; } = "fr_Representation";

        public override IReadOnlyCollection<string> DependsOn { get; } = new List<string>
        {
            "FileContainerLocator",
            "FileContainerItems"
        };

        public FileRepresentationItemTypePermission(
            IDatabase database,
            ICacheItemType cacheItemType,
            ICacheProperties cacheProperties) : base(database, cacheItemType, cacheProperties)
        {
        }

        protected override SecuredFunction CreateSecuredFunctionWhenAllDependsOnExist()
        {
            return new SecuredFunction(InstanceData, SecuredFunctionBody);
        }

        private static readonly string SecuredFunctionBody = $@"
SELECT 
	representation.*,
	9 as id_$_permission
FROM innovator.[FR_REPRESENTATION] representation
WHERE (
		-- All allowed
		CHARINDEX('{SysIdentities.FileRepresentationAdmin}' COLLATE Latin1_General_BIN2, @identity_list) > 0
	) OR (
		@type IN ('can_get', 'can_discover', 'show_permissions_warning', 'can_delete') AND
		CHARINDEX('{SysIdentities.FileRepresentationManager}' COLLATE Latin1_General_BIN2, @identity_list) > 0
	) OR (
		@type = 'can_delete' AND (
			CHARINDEX('{SysIdentities.FileAdministrators}' COLLATE Latin1_General_BIN2, @identity_list) > 0 OR
			EXISTS(
				SELECT locator.[ID] FROM [innovator].[FILECONTAINERLOCATOR] locator
				WHERE locator.[FILE_ID] = representation.[SOURCE_ID] AND
				EXISTS(
					SELECT id FROM [innovator].[GetFileContainerItem_ExcludeRepresentationFile](locator.[CONTAINER_TYPE_ID], locator.[CONTAINER_ID], 'can_update', @identity_list, @identity_list_id, @cur_user_id, @env_attrs)
				)
			)
		)
	) OR (
		@type IN ('can_get', 'can_discover', 'show_permissions_warning') AND
		EXISTS(
			SELECT locator.[ID] FROM [innovator].[FILECONTAINERLOCATOR] locator
			WHERE locator.[FILE_ID] = representation.[SOURCE_ID] AND
				EXISTS(
					SELECT id FROM [innovator].[GetFileContainerItem_ExcludeRepresentationFile](locator.[CONTAINER_TYPE_ID], locator.[CONTAINER_ID], 'can_discover', @identity_list, @identity_list_id, @cur_user_id, @env_attrs)
				)
		)
	)
";
    }
}
