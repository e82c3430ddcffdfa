/*
 * Supplies the secured function for SecureMessageMarkup. A row passes, with a fixed value of 9,
 * only if both the markup holder and the parent message pass, hence the two dependencies.
 */
using System.Collections.Generic;

namespace Aras.Server.Core.AccessControl.Inherited
{
    internal sealed class SecureMessageMarkupItemTypePermission : ItemTypePermission
    {
        private const string SecuredFunctionBody = @"
SELECT
	securemessagemarkup.*,
	9 as id_$_permission
FROM innovator.[SECUREMESSAGEMARKUP] securemessagemarkup
WHERE EXISTS(
	SELECT id FROM [innovator].[GetSSVCItem](securemessagemarkup.[markup_holder_type_id], securemessagemarkup.[markup_holder_config_id], 'can_get', @identity_list, @identity_list_id, @cur_user_id, @env_attrs)
) AND
EXISTS(
	SELECT id FROM secured.[SECUREMESSAGE](@type, @identity_list, @identity_list_id, @cur_user_id, @perms_having_can_get, @env_attrs) WHERE id = securemessagemarkup.source_id
)";

        public override string Name { get; } = "SecureMessageMarkup";

        public override string InstanceData { get; } = "SecureMessageMarkup";

        public override IReadOnlyCollection<string> DependsOn { get; } = new List<string>
        {
            "SSVCItems",
            "SecureMessage"
        };

        internal SecureMessageMarkupItemTypePermission(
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
