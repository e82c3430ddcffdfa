/*
 * Supplies the secured function for SecureMessage, returning each visible message with a fixed
 * value of 9. The SQL reads the SSVC item lookup and the visibility filter table, which match the
 * two dependencies.
 */
using System.Collections.Generic;

namespace Aras.Server.Core.AccessControl.Inherited
{
    internal sealed class SecureMessageItemTypePermission : ItemTypePermission
    {
        private const string SecuredFunctionBody = @"
SELECT
	securemessage.*,
	9 as id_$_permission
FROM innovator.[SECUREMESSAGE] securemessage
WHERE EXISTS(
	SELECT id FROM [innovator].[GetSSVCItem](securemessage.[item_type_id], securemessage.[item_config_id], 'can_get', @identity_list, @identity_list_id, @cur_user_id, @env_attrs)
) AND (NOT EXISTS(SELECT TOP 1 id FROM innovator.[SECUREMESSAGEVISIBILITYFILTER] WHERE source_id = securemessage.id) OR EXISTS (SELECT TOP 1 id FROM innovator.[SECUREMESSAGEVISIBILITYFILTER] WHERE source_id = securemessage.id AND CHARINDEX(related_id COLLATE Latin1_General_BIN2, @identity_list) > 0))";

        public override string Name { get; } = "SecureMessage";

        public override string InstanceData { get; } = "SecureMessage";

        public override IReadOnlyCollection<string> DependsOn { get; } = new List<string>
        {
            "SSVCItems",
            "SecureMessageVisibilityFilter"
        };

        internal SecureMessageItemTypePermission(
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
