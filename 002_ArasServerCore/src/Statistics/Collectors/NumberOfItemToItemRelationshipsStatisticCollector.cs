/*
 * Counts relationships whose source is a current-generation item of the given item type, joining
 * the relationship table to the item type table on source_id. The relationship table comes from an
 * explicit relationship type name, or else from the first relationship type whose source and
 * related types both equal the item type. If either table cannot be resolved, the statistic is
 * reported as Absent.
 */
using System;
using System.Linq;

namespace Aras.Server.Core.Statistics.Collectors
{
    class NumberOfItemToItemRelationshipsStatisticCollector : ItemTypeStatisticCollector
    {
        private readonly string _itemTypeName;
        private readonly Lazy<string> _lazyItemTypeRelationshipName;

        private string ItemTypeRelationshipTableName => _lazyItemTypeRelationshipName.Value;

        /// <summary>
        /// Both lazy lookups run here, the base one first; the relationship lookup is skipped when
        /// the item type table is missing.
        /// </summary>
        protected override bool CanCollect => base.CanCollect && !string.IsNullOrEmpty(ItemTypeRelationshipTableName);

        internal NumberOfItemToItemRelationshipsStatisticCollector(StatisticCollectorOptions collectorOptions, string itemTypeName, string itemTypeRelationshipName = null)
            : base(collectorOptions, itemTypeName)
        {
            _itemTypeName = itemTypeName;
            _lazyItemTypeRelationshipName
                = new Lazy<string>(() => itemTypeRelationshipName != null ?
                    GetItemTypeTableName(itemTypeRelationshipName)
                    : FindRelationshipTypeName(_itemTypeName));
        }

        protected override string StatisticName => "NumberOfItemToItemRelationships";

        protected override (string queryString, InnovatorDBCommandParameterCollection queryParameters) GetDbCommand(StatisticsContext context) =>
            ($@"
SELECT COUNT(relationshiptype.id)
FROM [innovator].{ItemTypeRelationshipTableName} AS relationshiptype WITH (NOLOCK)
INNER JOIN [innovator].{ItemTypeTableName} AS itemtype WITH (NOLOCK)
ON itemtype.id = relationshiptype.source_id
WHERE itemtype.is_current = '1';", null);

        private string FindRelationshipTypeName(string itemTypeName)
        {
            var itemTypeInfo =
                CollectorOptions.ItemTypeLoader.LoadRelationshipTypeInfos()
                .FirstOrDefault(relationshipType =>
                    relationshipType.RelatedItemTypeName.Equals(itemTypeName)
                    && relationshipType.SourceItemTypeName.Equals(itemTypeName));

            // No self-referencing relationship type yields null, which makes CanCollect false.
            if (itemTypeInfo == null)
            {
                return null;
            }

            return GetItemTypeTableName(itemTypeInfo.RelationshipTypeName);
        }
    }
}
