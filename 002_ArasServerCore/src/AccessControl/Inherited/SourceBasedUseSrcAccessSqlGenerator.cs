/*
 * Generates a CROSS APPLY fragment, aliased iac, that gives a relationship row the permission of
 * its source item. GenerateSql resolves the source item type through the relationship-type cache,
 * using the relationship item type's Name. It formats the source's table name into the template
 * and returns the fragment with a column list naming iac.id_$_permission. The context argument is
 * not read.
 */
using System.Collections.Generic;
using System.Globalization;

namespace Aras.Server.Core.AccessControl.Inherited
{
    internal sealed class SourceBasedUseSrcAccessSqlGenerator : IAccessSqlGenerator<EmptyAccessSqlGeneratorContext>
    {
        private readonly IDatabase _database;
        private readonly ICacheItemType _cacheItemType;
        private readonly ICacheRelationshipType _cacheRelationshipType;

        /// <summary>
        /// {0} names the source's table under the secured schema. 'can_delete' on the relationship
        /// asks the source for 'can_update'. CROSS APPLY drops relationship rows whose SOURCE_ID is
        /// not returned by the source function, and it expects the outer table alias item.
        /// </summary>
        private const string SourceBasedUseSrcAccessSecuredFunctionTemplate =
@"/* Source-based Inherited Access Control */
CROSS APPLY (
	SELECT id_$_permission
	FROM secured.{0}(
		CASE WHEN @type = 'can_delete' THEN 'can_update' ELSE @type END,
		@identity_list,
		@identity_list_id,
		@cur_user_id,
		@perms_having_can_get,
		@env_attrs)
	WHERE ID = item.SOURCE_ID
) iac";

        public SourceBasedUseSrcAccessSqlGenerator(
            IDatabase database,
            ICacheItemType cacheItemType,
            ICacheRelationshipType cacheRelationshipType)
        {
            _database = database;
            _cacheRelationshipType = cacheRelationshipType;
            _cacheItemType = cacheItemType;
        }

        public AccessControlStatement GenerateSql(
            ItemTypeInfo useSrcAccessRelationshipItemType,
            EmptyAccessSqlGeneratorContext context)
        {
            ItemTypeInfo sourceItemType = GetSourceItemType(useSrcAccessRelationshipItemType);
            string body = string.Format(CultureInfo.InvariantCulture, SourceBasedUseSrcAccessSecuredFunctionTemplate, _database.InnDatabase.GetTableName(sourceItemType.InstanceData));

            return new AccessControlStatement(new List<string> { "iac.id_$_permission" }, body);
        }

        /// <summary>
        /// Returns null when no relationship type has this Name or its SourceId is null or empty.
        /// Otherwise returns the item type whose Id equals that SourceId.
        /// </summary>
        private ItemTypeInfo GetSourceItemType(ItemTypeInfo itemType)
        {
            RelationshipTypeInfo relationshipType = _cacheRelationshipType.TryGetRelTypeInfo(CriteriaForRelationshipType.Name, itemType.Name);
            if (string.IsNullOrEmpty(relationshipType?.SourceId))
            {
                return null;
            }

            return _cacheItemType.TryGetItemType(CriteriaType.Id, relationshipType.SourceId);
        }
    }
}
