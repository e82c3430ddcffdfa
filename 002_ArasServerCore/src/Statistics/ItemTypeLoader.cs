/*
 * Reads ItemType and RelationshipType metadata from the database once per loader instance and
 * keeps the results, so every collector sharing a loader reuses the same lists. Each Load method
 * runs its query only while its cache is null, then maps the rows into lightweight info objects.
 */
using System.Collections.Generic;
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Core.Statistics
{
	/// <summary>
	/// Loader for <see cref="ItemTypeLiteInfo"/> and <see cref="RelationshipTypeLiteInfo"/>.
	/// </summary>
	internal class ItemTypeLoader : IItemTypeLoader
	{
		/// <summary>
		/// Null means not loaded yet; an empty result is cached as an empty list, so the query is
		/// not repeated.
		/// </summary>
		private IEnumerable<ItemTypeLiteInfo> _itemTypesCache;
		private IEnumerable<RelationshipTypeLiteInfo> _relationshipTypesCache;
		private readonly IInnovatorDatabase _innDatabase;


		internal ItemTypeLoader(IInnovatorDatabase innDatabase)
		{
			_innDatabase = innDatabase;
		}


		public IEnumerable<ItemTypeLiteInfo> LoadItemTypeInfos()
		{
			if (_itemTypesCache == null)
			{
				var dbCommand =
@"
SELECT name, instance_data
FROM [innovator].[ITEMTYPE];";

				var dataSet = _innDatabase.ExecuteSelectCommand(dbCommand, null);
				// A failing query throws before the assignment, leaving the cache null, so the
				// next call tries again.
				_itemTypesCache = GetItemTypeLiteInfosFromDataSet(dataSet);
			}

			return _itemTypesCache;
		}

		public IEnumerable<RelationshipTypeLiteInfo> LoadRelationshipTypeInfos()
		{
			if (_relationshipTypesCache == null)
			{
				// The inner joins drop relationship types whose source or related ItemType row is
				// missing, and sort_order decides which entry FirstOrDefault finds first in
				// relationship lookups.
				var dbCommand =
@"
SELECT relationshiptype.name,
	relationshiptype.source_id,
	relationshiptype.related_id,
	source_itemtype.name AS source_itemtype_name,
	related_itemtype.name AS related_itemtype_name
FROM [innovator].[RELATIONSHIPTYPE] AS relationshiptype
INNER JOIN [innovator].[ITEMTYPE] AS source_itemtype
ON source_itemtype.id = relationshiptype.source_id
INNER JOIN [innovator].[ITEMTYPE] AS related_itemtype
ON related_itemtype.id = relationshiptype.related_id
ORDER BY relationshiptype.sort_order;";

				var dataSet = _innDatabase.ExecuteSelectCommand(dbCommand, null);
				_relationshipTypesCache = GetRelationshipTypeLiteInfosFromDataSet(dataSet);
			}

			return _relationshipTypesCache;
		}


		private static IEnumerable<ItemTypeLiteInfo> GetItemTypeLiteInfosFromDataSet(IInnovatorDataSet dataSet)
		{
			var itemTypes = new List<ItemTypeLiteInfo>();
			// Reads from the current row until Eof, advancing once per row.
			while (!dataSet.Eof)
			{
				var itemType = new ItemTypeLiteInfo(dataSet.GetValue<string>("NAME"), dataSet.GetValue<string>("INSTANCE_DATA"));

				itemTypes.Add(itemType);
				dataSet.MoveNext();
			}

			return itemTypes;
		}

		private static IEnumerable<RelationshipTypeLiteInfo> GetRelationshipTypeLiteInfosFromDataSet(IInnovatorDataSet dataSet)
		{
			var relationshipTypes = new List<RelationshipTypeLiteInfo>();
			while (!dataSet.Eof)
			{
				// Source and related names come from the joined ItemType rows, while the ids come
				// from the relationship type row itself.
				var relationshipType = new RelationshipTypeLiteInfo(
					relationshipTypeName: dataSet.GetValue<string>("NAME"),
					sourceItemTypeName: dataSet.GetValue<string>("SOURCE_ITEMTYPE_NAME"),
					sourceItemTypeId: dataSet.GetValue<string>("SOURCE_ID"),
					relatedItemTypeName: dataSet.GetValue<string>("RELATED_ITEMTYPE_NAME"),
					relatedItemTypeId: dataSet.GetValue<string>("RELATED_ID")
				);

				relationshipTypes.Add(relationshipType);
				dataSet.MoveNext();
			}

			return relationshipTypes;
		}
	}
}
