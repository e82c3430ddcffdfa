/*
 * Builds a map, keyed by item type id, of the names of item-typed properties whose data source is
 * one of a given item type's possible ids, listing every item type that references it. GetInstance
 * runs one SQL query over Property and, when the xPropertyDefinition item type defines
 * item_behavior, also over xPropertyDefinitions attached to item types directly or through
 * classification trees. It then groups the result rows by item type id. GetKey and
 * GetItemTypeDependencies share RegionId, and the instance itself reports no ids it depends on.
 */
namespace Aras.Server.Core
{
	using System;
	using System.Collections.Generic;
	using System.Linq;
	using Aras.IOME;

	/// <summary>
	/// If ItemType has the WhereUsedAsDataSource in its definition
	/// then also all item types that uses it as a data source are in it
	/// </summary>
	internal class WhereUsedAsDataSource : ICacheable
	{
		private const string RegionId = "181D56ADFB084973B77CD100125D1DAD";

		/// <summary>
		/// Maps each referencing item type id to the names of its properties that point at the
		/// queried item type.
		/// </summary>
		internal Dictionary<string, List<string>> ByItemTypeId { get; }

		internal WhereUsedAsDataSource(Dictionary<string, List<string>> byItemTypeId)
		{
			ByItemTypeId = byItemTypeId;
		}

		internal static CacheItemTypeRegion GetItemTypeDependencies()
		{
			return new CacheItemTypeRegion(
				new[]
				{
					"Property",
					"xPropertyDefinition",
					"ItemType_xPropertyDefinition",
					"XCLASS_XPROPERTYDEFINITION",
					"XClass",
					"xClassificationTree_ItemType",
					"xClassificationTree",
				},
				RegionId);
		}

		internal static System.Collections.ArrayList GetKey(string itemTypeId)
		{
			return new System.Collections.ArrayList
			{
				"GetWhereUsedAsDataSourceFromCache",
				itemTypeId,
				RegionId,
			};
		}

		internal static WhereUsedAsDataSource GetInstance(
			ItemTypeInfo itemType,
			IInnovatorDatabase db,
			Aras.Server.Core.Abstractions.Internal.IErrorLookup errorLookup,
			ICacheItemType cacheItemType,
			ICacheProperties cacheProperties)
		{
			ItemTypeInfo xPropertyDefinition = cacheItemType.TryGetItemType(CriteriaType.Name, "xPropertyDefinition");

			// The xPropertyDefinition branches are added only when that item type exists and
			// defines item_behavior, because their filter reads prp.[ITEM_BEHAVIOR].
			var hasDataTypeOfIdType = xPropertyDefinition != null &&
				xPropertyDefinition
					.GetProperties(cacheProperties)
					.Any(property => string.Equals(property.Name, "item_behavior", StringComparison.OrdinalIgnoreCase));

			// Restricts prp.[DATA_SOURCE] to the item type's possible ids; the parameter
			// collection below is built from this criteria.
			var criteria = new ItemCriteria(errorLookup, "prp.[DATA_SOURCE]", itemType.PossibleIDsInPropertyDataSource);

			// A row is kept only when the CASE yields @p1. Float or hard_float item behavior
			// always qualifies, a relationship's related_id qualifies otherwise, and anything else
			// yields @p0 and is dropped. The id, config_id and source_id properties and
			// polymorphic item types are excluded.
			var sql = $@"
SELECT
	query.[PROP_NAME],
	query.[ITEMTYPE_ID]
FROM
(
	SELECT
		prp.[NAME] as [PROP_NAME],
		it.[ID] as [ITEMTYPE_ID],
		it.IS_RELATIONSHIP as [IT_IS_RELATIONSHIP]
	FROM 
		{db.GetTableName("Property")} AS prp 
		INNER JOIN {db.GetTableName("ItemType")} AS it 
			ON prp.[source_id] = it.[id] 
		LEFT JOIN {db.GetTableName("RelationshipType")} rt 
			ON rt.RELATIONSHIP_ID = it.ID 
	WHERE
		prp.[DATA_TYPE] = @data_type 
		AND @p1 = CASE 
			WHEN ( prp.[ITEM_BEHAVIOR] = @item_behavior1 
				OR prp.[ITEM_BEHAVIOR] = @item_behavior2 ) THEN @p1 
			WHEN it.IS_RELATIONSHIP = @true 
				AND prp.[NAME] = @prelated_id THEN @p1 
			ELSE @p0 
			END 
		AND prp.[NAME] <> @pid 
		AND prp.[NAME] <> @pconfig_id 
		AND prp.[NAME] <> @psource_id 
		AND it.implementation_type <> @polymorphic 
		AND {criteria.SqlClause}";

			if (hasDataTypeOfIdType)
			{
				// The xProperty branches reuse the filter without the related_id case or the
				// property name exclusions.
				var sqlPiece = @"
				prp.[DATA_TYPE] = @data_type
				AND @p1 = CASE 
					WHEN ( prp.[ITEM_BEHAVIOR] = @item_behavior1 
						OR prp.[ITEM_BEHAVIOR] = @item_behavior2 ) THEN @p1 
					ELSE @p0 
				END 
				AND it.implementation_type <> @polymorphic
				AND " + criteria.SqlClause;

				// The inner UNION removes duplicates between directly attached and
				// classification-tree definitions, while UNION ALL keeps the Property rows
				// alongside them.
				sql += $@"
		UNION ALL
		(
			SELECT
				prp.[NAME] as [PROP_NAME],
				it.[ID] as [ITEMTYPE_ID],
				it.IS_RELATIONSHIP as [IT_IS_RELATIONSHIP]
			FROM  {db.GetTableName("xPropertyDefinition")} prp INNER JOIN 
				  {db.GetTableName("ItemType_xPropertyDefinition")} i_p ON i_p.RELATED_ID = prp.ID INNER JOIN 
				  {db.GetTableName("ItemType")} it ON i_p.SOURCE_ID = it.ID 
			WHERE {sqlPiece}
			UNION
			SELECT
				prp.[NAME] as [PROP_NAME],
				it.[ID] as [ITEMTYPE_ID],
				it.IS_RELATIONSHIP as [IT_IS_RELATIONSHIP]
			FROM  {db.GetTableName("xPropertyDefinition")} prp INNER JOIN 
				  {db.GetTableName("XCLASS_XPROPERTYDEFINITION")} xc_p ON xc_p.RELATED_ID = prp.ID INNER JOIN 
				  {db.GetTableName("XClass")} xc ON xc.ID = xc_p.SOURCE_ID INNER JOIN 
				  {db.GetTableName("xClassificationTree")} xt ON xt.ID = xc.SOURCE_ID INNER JOIN 
				  {db.GetTableName("xClassificationTree_ItemType")} xt_i ON xt_i.SOURCE_ID = xt.ID INNER JOIN 
				  {db.GetTableName("ItemType")} it ON xt_i.RELATED_ID = it.ID 
			WHERE {sqlPiece}
		)";
			}

			// Ascending order puts rows from non-relationship item types before rows from
			// relationship ones.
			sql += @"
) as query
ORDER  BY query.[IT_IS_RELATIONSHIP] ";

			var parameters = new InnovatorDBCommandParameterCollection(criteria)
			{
				{ "@data_type", InnovatorDataType.string_, "item" },
				{ "@true", InnovatorDataType.boolean_, "1" },
				{ "@item_behavior1", InnovatorDataType.string_, "float" },
				{ "@item_behavior2", InnovatorDataType.string_, "hard_float" },
				{ "@pid", InnovatorDataType.string_, "id" },
				{ "@pconfig_id", InnovatorDataType.string_, "config_id" },
				{ "@psource_id", InnovatorDataType.string_, "source_id" },
				{ "@prelated_id", InnovatorDataType.string_, "related_id" },
				{ "@polymorphic", InnovatorDataType.string_, "polymorphic" },
				{ "@p1", InnovatorDataType.integer_, 1 },
				{ "@p0", InnovatorDataType.integer_, 0 },
			};

			var byItemTypeId = new Dictionary<string, List<string>>();

			var dataset = db.ExecuteSelectCommand(sql, parameters);
			// Each row adds its property name under its item type id, so an item type with several
			// matching properties gets several entries.
			while (!dataset.Eof)
			{
				byItemTypeId.AddValueToList(
					dataset.GetValue<string>("ITEMTYPE_ID"),
					dataset.GetValue<string>("PROP_NAME"));

				dataset.MoveNext();
			}

			return new WhereUsedAsDataSource(byItemTypeId);
		}

		public string[] GetGuidsItemDependsOn()
		{
			return Array.Empty<string>();
		}
	}
}
