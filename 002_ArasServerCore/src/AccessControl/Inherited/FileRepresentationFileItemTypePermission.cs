/*
 * Supplies the secured function for fr_RepresentationFile, where each row takes its permission
 * from its parent representation. The SQL calls the fr_Representation secured function, which is
 * why that type is the only dependency.
 */
using System.Collections.Generic;

namespace Aras.Server.Core.AccessControl.Inherited
{
    internal sealed class FileRepresentationFileItemTypePermission : ItemTypePermission
    {
        private const string SecuredFunctionBody = @"
SELECT
	fr_repfile.*,
	gdp.id_$_permission
FROM [innovator].[FR_REPRESENTATIONFILE] fr_repfile
CROSS APPLY (
	SELECT id_$_permission =
		CASE
			WHEN (@type = 'can_delete') THEN (
				SELECT id_$_permission
				FROM [secured].[FR_REPRESENTATION]('can_update', @identity_list, @identity_list_id, @cur_user_id, @perms_having_can_get, @env_attrs) fr_frep
				WHERE fr_frep.[ID] = fr_repfile.[SOURCE_ID]
			)
			ELSE (
				SELECT id_$_permission 
				FROM [secured].[FR_REPRESENTATION](@type, @identity_list, @identity_list_id, @cur_user_id, @perms_having_can_get, @env_attrs) fr_frep
				WHERE fr_frep.[ID] = fr_repfile.[SOURCE_ID]
			)
		END
) gdp
WHERE gdp.id_$_permission > 0
";

        public override string Name { get; } = "fr_RepresentationFile";

        public override string InstanceData { get; } = "fr_RepresentationFile";

        public override IReadOnlyCollection<string> DependsOn { get; } = new List<string>
        {
            "fr_Representation"
        };

        public FileRepresentationFileItemTypePermission(
            IDatabase database, 
            ICacheItemType cacheItemType,
            ICacheProperties cacheProperties) : base(database, cacheItemType, cacheProperties)
        {
        }

        protected override SecuredFunction CreateSecuredFunctionWhenAllDependsOnExist()
        {
            return new SecuredFunction(InstanceData, SecuredFunctionBody);
        }
    }
}
