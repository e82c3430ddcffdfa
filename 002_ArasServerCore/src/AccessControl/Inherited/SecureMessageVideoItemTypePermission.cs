/*
 * Supplies the secured function for SecureMessageVideo. A row is returned, with a fixed value of
 * 9, only when its source_id is a SecureMessage that the same @type admits.
 */
using System.Collections.Generic;

namespace Aras.Server.Core.AccessControl.Inherited
{
    internal sealed class SecureMessageVideoItemTypePermission : ItemTypePermission
    {
        private const string SecuredFunctionBody = @"
SELECT 
	item.*, 
	9 as id_$_permission 
FROM innovator.[SECUREMESSAGEVIDEO] item
WHERE EXISTS(SELECT id FROM secured.[SECUREMESSAGE](@type, @identity_list, @identity_list_id, @cur_user_id, @perms_having_can_get, @env_attrs) WHERE id = item.source_id)";

        public override string Name { get; } = "SecureMessageVideo";

        public override string InstanceData { get; } = "SecureMessageVideo";

        public override IReadOnlyCollection<string> DependsOn { get; } = new List<string>
        {
            "SecureMessage"
        };

        public SecureMessageVideoItemTypePermission(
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
