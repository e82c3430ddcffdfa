/*
 * Supplies the secured function for SecureMessageFlaggedBy, returning each row with a fixed value
 * of 9 when its parent message passes.
 */
using System.Collections.Generic;

namespace Aras.Server.Core.AccessControl.Inherited
{
    internal sealed class SecureMessageFlaggedByItemTypePermission : ItemTypePermission
    {
        private const string SecuredFunctionBody = @"
SELECT 
	item.*, 
	9 as id_$_permission 
FROM innovator.[SECUREMESSAGEFLAGGEDBY] item
WHERE EXISTS(SELECT id FROM secured.[SECUREMESSAGE](@type, @identity_list, @identity_list_id, @cur_user_id, @perms_having_can_get, @env_attrs) WHERE id = item.source_id)";

        public override string Name { get; } = "SecureMessageFlaggedBy";

        public override string InstanceData { get; } = "SecureMessageFlaggedBy";

        public override IReadOnlyCollection<string> DependsOn { get; } = new List<string>
        {
            "SecureMessage"
        };

        public SecureMessageFlaggedByItemTypePermission(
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
