/*
 * Counts rows of a relationship table whose source item is a current generation of the ItemType.
 * The relationship table is resolved lazily, either from an explicit name or by searching for a
 * self-referencing relationship type, and collection returns Absent when either table is
 * unresolved.
 */
using System;
using System.Linq;

namespace Aras.Server.Core.Statistics
{
	/// <summary>
	/// Implementation of <see cref="IStatisticCollector"/> that collects number of item to item relationships of item type of <see cref="IItem"/>.
	/// </summary>
	internal class NumberOfItemToItemRelationshipsStatisticCollector : ItemTypeStatisticCollector
	{
		private readonly Lazy<string> _lazyItemTypeRelationshipName;


		private string ItemTypeRelationshipTableName => _lazyItemTypeRelationshipName.Value;
		protected override bool CanCollect => base.CanCollect && !string.IsNullOrEmpty(ItemTypeRelationshipTableName);


		internal NumberOfItemToItemRelationshipsStatisticCollector(
			StatisticCollectorOptions collectorOptions, string itemTypeName, string itemTypeRelationshipName = null)
			: base(collectorOptions, itemTypeName)
		{
			// An explicit name, such as "Part BOM", is itself looked up as an ItemType; the search
			// runs only when it is null.
			_lazyItemTypeRelationshipName = new Lazy<string>(() => itemTypeRelationshipName != null
				? GetItemTypeTableName(itemTypeRelationshipName) : FindRelationshipTypeName(itemTypeName));
		}


		protected override string StatisticName => "NumberOfItemToItemRelationships";


		protected override (string dbCommand, InnovatorDBCommandParameterCollection dbCommandParameterCollection) GetDbCommand(StatisticsContext context)
		{
			var dbCommand =
$@"
SELECT COUNT(relationshiptype.id)
FROM [innovator].{ItemTypeRelationshipTableName} AS relationshiptype WITH (NOLOCK)
INNER JOIN [innovator].{ItemTypeTableName} AS itemtype WITH (NOLOCK)
ON itemtype.id = relationshiptype.source_id
WHERE itemtype.is_current = '1';";

			return (dbCommand, null);
		}

		private string FindRelationshipTypeName(string itemTypeName)
		{
			var allRelationshipTypes = CollectorOptions.ItemTypeLoader.LoadRelationshipTypeInfos();
			// Takes the first relationship type, in sort_order, whose source and related ItemType
			// are both the given one, then resolves its name as an ItemType to get its table.
			var relevantRelationshipType = allRelationshipTypes.FirstOrDefault(relationshipType =>
				relationshipType.RelatedItemTypeName.Equals(itemTypeName, StringComparison.Ordinal)
				&& relationshipType.SourceItemTypeName.Equals(itemTypeName, StringComparison.Ordinal));

			return relevantRelationshipType == null ? null : GetItemTypeTableName(relevantRelationshipType.RelationshipTypeName);
		}
	}
}
