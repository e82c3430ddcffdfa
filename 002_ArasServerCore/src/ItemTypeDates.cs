/*
 * Computes, for each ItemType, the latest modified_on across its own row and the many items that
 * define it, such as properties, relationship types, events, views, actions, reports, history
 * templates and extended classification data. The result is cached ordered by ItemType name.
 * GetSql gathers (ItemType id, modified_on) pairs in one UNION ALL derived table and groups them
 * per ItemType. GetInstance runs the ordered form and packs the rows with PackItemTypesMetadata,
 * while GetMaxModified nests the unordered form, built without hints, to get a single overall
 * time. GetKey and GetItemTypeDependencies share the id constant.
 */
using Aras.IOME;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Aras.Server.Core
{
    [System.Serializable]
    internal class ItemTypeDates : ICacheable
    {
        /// <summary>
        /// Identifies this cache entry, and is used by both GetKey and GetItemTypeDependencies.
        /// </summary>
        private const string TypeCacheItemTypeDatesId = "3EC33FE3B3C333333E33CF3D33AC33C3";

        /// <summary>
        /// Contains a list of ItemTypeMetaDataDate.
        /// </summary>
        internal List<MetaDataDate> Value { get; set; }

        /// <summary>
        /// The key is a two-element ArrayList: the class label followed by the id constant.
        /// </summary>
        internal static ArrayList GetKey()
        {
            return new ArrayList
            {
                "ItemTypeDates",
                TypeCacheItemTypeDatesId
            };
        }

        /// <summary>
        /// Names the item types whose changes concern this entry, paired with the same id as
        /// GetKey. Unlike the configurable UI classes, GetSql does not read this list. The tables
        /// queried there and the names here are therefore kept in step only by hand.
        /// </summary>
        internal static CacheItemTypeRegion GetItemTypeDependencies()
        {
            return new CacheItemTypeRegion(new[]
                                           {
                                               "ItemType",
                                               "Property",
                                               "Can Add",
                                               "Morphae",
                                               "View",
                                               "RelationshipType",
                                               "Client Event",
                                               "Item Action",
                                               "Item Report",
                                               "ITPresentationConfiguration",
                                               "PresentationConfiguration",
                                               "Item Report",
                                               "Report",
                                               "Method",
                                               "Item Action",
                                               "Action",
                                               "ITPresentationConfiguration",
                                               "Grid Event",
                                               "Identity",
                                               "Relationship View",
                                               "Relationship Grid Event",
                                               "History Template",
                                               "History Template Action",
                                               "History Action",
                                               "DiscussionTemplate",
                                               "ItemType_xPropertyDefinition",
                                               "xPropertyDefinition",
                                               "xClassificationTree_ItemType",
                                               "xClassificationTree",
                                               "xClass",
                                               "xClass_xPropertyDefinition"
                                           },
                                           TypeCacheItemTypeDatesId);
        }

        /// <summary>
        /// Unlike the other date classes here, the rows are packed with PackItemTypesMetadata. The
        /// query returns a fourth column, IMPLEMENTATION_TYPE, alongside name, id and maxModon.
        /// That column lines up with the extra constructor argument of ItemTypeMetaDataDate.
        /// </summary>
        internal static ItemTypeDates GetInstance(IInnovatorDatabase iInnovatorDatabase)
        {
            return new ItemTypeDates
            {
                Value = CacheHelper.PackItemTypesMetadata(iInnovatorDatabase.ExecuteSelectCommand(
                    GetSqlWithOrder(iInnovatorDatabase), GetParams()))
            };
        }

        /// <summary>
        /// Returns an empty array, so this entry lists no item ids it depends on.
        /// </summary>
        public string[] GetGuidsItemDependsOn()
        {
            return new string[] { };
        }

        /// <summary>
        /// Nests the unordered GetSql, built without isolation hints, and reduces the per-ItemType
        /// rows to one row with the latest maxModon and the label 'ItemType'. For example, per-type
        /// maxima of T3, T9 and T4 give T9.
        /// </summary>
        internal static string GetMaxModified(IInnovatorDatabase innovatorDatabase)
        {
            return "SELECT max(res.maxModon), 'ItemType' from (" + GetSql(innovatorDatabase, false) + ") as res";
        }

        /// <summary>
        /// Every branch of the derived table batch yields an ItemType id and a modon. The first
        /// branch selects every ITEMTYPE row, so each ItemType appears even when it has no
        /// children. Direct children such as PROPERTY, CAN_ADD, MORPHAE, VIEW, TOC_VIEW,
        /// RELATIONSHIPTYPE and the event, action, report and discussion tables map through
        /// source_id. Deeper items are chained back with INNER JOINs: report, action and grid-event
        /// methods, identities reached through CAN_ADD or RELATIONSHIP_VIEW, relationship grid
        /// event methods, and history template actions reached through ITEMTYPE.HISTORY_TEMPLATE. A
        /// chain with no matching rows contributes nothing.
        /// </summary>
        private static string GetSql(IInnovatorDatabase innovatorDatabase, bool useSqlHints = true)
        {
            // The hints are appended after almost every table reference, including the joined
            // ones; this is an empty string when useSqlHints is false.
            var sqlHintsForCacheQueries = useSqlHints ? innovatorDatabase.GetIsolationLevelSqlHintsForCacheQueries() : string.Empty;

            // xClassificationTree_ItemType rows point the other way: the tree is source_id and the
            // ItemType is related_id. Those branches therefore use related_id as the ItemType id
            // and reach trees, their xClass rows, class property links and property definitions
            // from there. UNION ALL keeps duplicate pairs, which MAX tolerates. The closing INNER
            // JOIN to ITEMTYPE supplies NAME and IMPLEMENTATION_TYPE, and GROUP BY gives one row
            // per ItemType. For example, an ItemType saved at T2 whose Property changed at T7 and
            // whose grid event method changed at T5 gets maxModon T7.
            return "select t.NAME, batch.id, max(batch.modon) maxModon, t.IMPLEMENTATION_TYPE "
                + "from ("
                + "select [id] id, [MODIFIED_ON] modon from [ITEMTYPE] " + sqlHintsForCacheQueries
                + "union all select [source_id] id, [modified_on] modon from [PROPERTY] " + sqlHintsForCacheQueries
                + "union all select [source_id] id, [modified_on] modon from [CAN_ADD] " + sqlHintsForCacheQueries
                + "union all select [source_id] id, [modified_on] modon from [MORPHAE] " + sqlHintsForCacheQueries
                + "union all select [source_id] id, [modified_on] modon from [VIEW] " + sqlHintsForCacheQueries
                + "union all select [source_id] id, [modified_on] modon from [TOC_VIEW] " + sqlHintsForCacheQueries
                + "union all select [source_id] id, [modified_on] modon from [RELATIONSHIPTYPE] " + sqlHintsForCacheQueries
                + "union all select [source_id] id, [modified_on] modon from [CLIENT_EVENT] " + sqlHintsForCacheQueries
                + "union all select [source_id] id, [modified_on] modon from [ITEM_ACTION] " + sqlHintsForCacheQueries
                + "union all select [source_id] id, [modified_on] modon from [ITEM_REPORT] " + sqlHintsForCacheQueries
                + "union all select [source_id] id, [modified_on] modon from [DISCUSSIONTEMPLATE] " + sqlHintsForCacheQueries

                // Dependency: ItemType - ITPresentationConfiguration - PresentationConfiguration
                + "union all select it_presentconfig.SOURCE_ID id, presentconfig.MODIFIED_ON modon "
                + "from [ITPresentationConfiguration] it_presentconfig " + sqlHintsForCacheQueries
                + "INNER JOIN [PresentationConfiguration] presentconfig " + sqlHintsForCacheQueries
                + " ON presentconfig.ID = it_presentconfig.RELATED_ID "

                // Dependency: source_id - related_id:Report - method
                + "union all select item_report.SOURCE_ID id, report.MODIFIED_ON modon "
                + "from [ITEM_REPORT] item_report " + sqlHintsForCacheQueries
                + "INNER JOIN [REPORT] report " + sqlHintsForCacheQueries
                + " ON report.ID = item_report.RELATED_ID "
                + "union all select item_report.SOURCE_ID id, method.MODIFIED_ON modon "
                + "from [ITEM_REPORT] item_report " + sqlHintsForCacheQueries
                + "INNER JOIN [REPORT] report " + sqlHintsForCacheQueries
                + " ON report.ID = item_report.RELATED_ID"
                + " INNER JOIN [METHOD] method " + sqlHintsForCacheQueries + " ON method.ID = report.METHOD "

                // Dependency: source_id - related_id:Action - method
                + "union all select item_action.SOURCE_ID id, actn.MODIFIED_ON modon "
                + "from [ITEM_ACTION] item_action " + sqlHintsForCacheQueries
                + "INNER JOIN [ACTION] actn " + sqlHintsForCacheQueries
                + " ON actn.ID = item_action.RELATED_ID "
                + "union all select item_action.SOURCE_ID id, method.MODIFIED_ON modon "
                + "from [ITEM_ACTION] item_action " + sqlHintsForCacheQueries
                + "INNER JOIN [ACTION] actn " + sqlHintsForCacheQueries
                + " ON actn.ID = item_action.RELATED_ID"
                + " INNER JOIN [METHOD] method " + sqlHintsForCacheQueries + " ON method.ID = actn.METHOD "

                // Dependency: property.SOURCE_ID - Grid Event
                + "union all select property.[SOURCE_ID] id, grEvent.MODIFIED_ON modon "
                + "from [Property] property " + sqlHintsForCacheQueries
                + "INNER JOIN [GRID_EVENT] grEvent " + sqlHintsForCacheQueries
                + " ON grEvent.[SOURCE_ID] = property.[ID] "
                + "union all select property.[SOURCE_ID] id, method.MODIFIED_ON modon "
                + "from [Property] property " + sqlHintsForCacheQueries
                + "INNER JOIN [GRID_EVENT] actn " + sqlHintsForCacheQueries
                + " ON actn.[SOURCE_ID] = property.[ID]"
                + " INNER JOIN [METHOD] method " + sqlHintsForCacheQueries + " ON method.[ID] = actn.[RELATED_ID] "

                // Dependency: can_add.SOURCE_ID - Identity
                + "union all select can_add.[SOURCE_ID] id, ident.MODIFIED_ON modon "
                + "from [CAN_ADD] can_add " + sqlHintsForCacheQueries
                + "INNER JOIN [IDENTITY] ident " + sqlHintsForCacheQueries
                + " ON ident.[ID] = can_add.[RELATED_ID] "

                // Dependency: reltype.SOURCE_ID - rview.RELATED_ID
                + "union all select reltype.[SOURCE_ID] id, rview.MODIFIED_ON modon "
                + "from [RELATIONSHIPTYPE] reltype " + sqlHintsForCacheQueries
                + "INNER JOIN [RELATIONSHIP_VIEW] rview " + sqlHintsForCacheQueries
                + " ON rview.[SOURCE_ID] = reltype.[ID] "
                + "union all select reltype.[SOURCE_ID] id, ident.MODIFIED_ON modon "
                + "from [RELATIONSHIPTYPE] reltype " + sqlHintsForCacheQueries
                + "INNER JOIN [RELATIONSHIP_VIEW] rview " + sqlHintsForCacheQueries
                + " ON rview.[SOURCE_ID] = reltype.[ID]"
                + " INNER JOIN [IDENTITY] ident " + sqlHintsForCacheQueries + " ON ident.[ID] = rview.[RELATED_ID] "

                // Dependency: reltype.SOURCE_ID - rgevent
                + "union all select reltype.[SOURCE_ID] id, rgevent.MODIFIED_ON modon "
                + "from [RELATIONSHIPTYPE] reltype " + sqlHintsForCacheQueries
                + "INNER JOIN [RELATIONSHIP_GRID_EVENT] rgevent " + sqlHintsForCacheQueries
                + " ON rgevent.[SOURCE_ID] = reltype.[ID] "

                // Dependency: ItemType - HistoryTemplate - HistoryTemplateAction - HistoryAction
                + "union all select it.id id, ht.MODIFIED_ON modon "
                + "from [ITEMTYPE] it " + sqlHintsForCacheQueries
                + "INNER JOIN [HISTORY_TEMPLATE] ht " + sqlHintsForCacheQueries
                + " on it.HISTORY_TEMPLATE = ht.ID "
                + "union all select it.id id, hta.MODIFIED_ON modon "
                + "from [ITEMTYPE] it " + sqlHintsForCacheQueries
                + "INNER JOIN [HISTORY_TEMPLATE] ht " + sqlHintsForCacheQueries
                + " on it.HISTORY_TEMPLATE = ht.ID"
                + " INNER JOIN [HISTORY_TEMPLATE_ACTION] hta " + sqlHintsForCacheQueries
                + " on hta.SOURCE_ID = ht.ID "
                + "union all select it.id id, ha.MODIFIED_ON modon "
                + "from innovator.ITEMTYPE it " + sqlHintsForCacheQueries
                + "INNER JOIN [HISTORY_TEMPLATE] ht " + sqlHintsForCacheQueries
                + " on it.HISTORY_TEMPLATE = ht.ID"
                + " INNER JOIN [HISTORY_TEMPLATE_ACTION] hta " + sqlHintsForCacheQueries
                + " on hta.SOURCE_ID = ht.ID"
                + " INNER JOIN [HISTORY_ACTION] ha " + sqlHintsForCacheQueries
                + " on ha.ID = hta.RELATED_ID "

                // Dependency: reltype.SOURCE_ID - rgmethod
                + "union all select reltype.[SOURCE_ID] id, rgmethod.MODIFIED_ON modon "
                + "from [RELATIONSHIPTYPE] reltype " + sqlHintsForCacheQueries
                + "INNER JOIN [RELATIONSHIP_GRID_EVENT] rgevent " + sqlHintsForCacheQueries
                + " ON rgevent.[SOURCE_ID]  = reltype.[ID]"
                + " INNER JOIN [METHOD] rgmethod " + sqlHintsForCacheQueries
                + " ON rgmethod.[ID] = rgevent.[RELATED_ID]"

                + "union all select [source_id] id, [modified_on] modon "
                + "from [ItemType_xPropertyDefinition] " + sqlHintsForCacheQueries

                // Dependency: it_xPropDef.SOURCE_ID - xPropDef.ID
                + "union all select it_xPropDef.[SOURCE_ID] id, xPropDef.[MODIFIED_ON] modon "
                + "from [ItemType_xPropertyDefinition] it_xPropDef"
                + " INNER JOIN [xPropertyDefinition] xPropDef " + sqlHintsForCacheQueries
                + " ON xPropDef.[ID]  = it_xPropDef.[RELATED_ID] "

                + "union all select [related_id] id, [modified_on] modon "
                + "from [xClassificationTree_ItemType] " + sqlHintsForCacheQueries

                // Dependency: xTree_it.RELATED_ID - xTree.ID
                + "union all select xTree_it.[RELATED_ID] id, xTree.[MODIFIED_ON] modon "
                + "from [xClassificationTree_ItemType] xTree_it " + sqlHintsForCacheQueries
                + "INNER JOIN [xClassificationTree] xTree " + sqlHintsForCacheQueries
                + " ON xTree.[ID]  = xTree_it.[SOURCE_ID] "

                // Dependency: xTree_it.RELATED_ID - xClass.SOURCE_ID
                + "union all select xTree_it.[RELATED_ID] id, xClass.[MODIFIED_ON] modon "
                + "from [xClassificationTree_ItemType] xTree_it " + sqlHintsForCacheQueries
                + "INNER JOIN [xClassificationTree] xTree " + sqlHintsForCacheQueries
                + " ON xTree.[ID]  = xTree_it.[SOURCE_ID]"
                + " INNER JOIN [xClass] xClass " + sqlHintsForCacheQueries
                + " ON xClass.[SOURCE_ID]  = xTree.[ID] "

                // Dependency: xTree_it.RELATED_ID - xClass_xPropDef.SOURCE_ID
                + "union all select xTree_it.[RELATED_ID] id, xClass_xPropDef.[MODIFIED_ON] modon "
                + "from [xClassificationTree_ItemType] xTree_it " + sqlHintsForCacheQueries
                + "INNER JOIN [xClassificationTree] xTree " + sqlHintsForCacheQueries
                + " ON xTree.[ID]  = xTree_it.[SOURCE_ID]"
                + " INNER JOIN [xClass] xClass " + sqlHintsForCacheQueries
                + " ON xClass.[SOURCE_ID]  = xTree.[ID]"
                + " INNER JOIN [xClass_xPropertyDefinition] xClass_xPropDef " + sqlHintsForCacheQueries
                + " ON xClass_xPropDef.[SOURCE_ID]  = xClass.[ID] "

                // Dependency: xTree_it.RELATED_ID - xPropDef.ID
                + "union all select xTree_it.[RELATED_ID] id, xPropDef.[MODIFIED_ON] modon "
                + "from [xClassificationTree_ItemType] xTree_it " + sqlHintsForCacheQueries
                + "INNER JOIN [xClassificationTree] xTree " + sqlHintsForCacheQueries
                + " ON xTree.[ID]  = xTree_it.[SOURCE_ID]"
                + " INNER JOIN [xClass] xClass " + sqlHintsForCacheQueries
                + " ON xClass.[SOURCE_ID]  = xTree.[ID]"
                + " INNER JOIN [xClass_xPropertyDefinition] xClass_xPropDef " + sqlHintsForCacheQueries
                + " ON xClass_xPropDef.[SOURCE_ID]  = xClass.[ID]"
                + " INNER JOIN [xPropertyDefinition] xPropDef " + sqlHintsForCacheQueries
                + " ON xPropDef.[ID]  = xClass_xPropDef.[RELATED_ID] "

                + ") as batch inner join [ITEMTYPE] t " + sqlHintsForCacheQueries
                + " on batch.id = t.id group by batch.id, t.NAME, t.IMPLEMENTATION_TYPE";
        }

        internal static string GetSqlWithOrder(IInnovatorDatabase innovatorDatabase)
        {
            // Appends the name ordering that Value keeps. It is left out of GetSql because
            // GetMaxModified wraps that query as a derived table.
            return GetSql(innovatorDatabase) + " order by t.NAME";
        }

        internal static InnovatorDBCommandParameterCollection GetParams()
        {
            // The query has no placeholders, so no parameters are passed.
            return null;
        }
    }
}
