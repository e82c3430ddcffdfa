/*
 * Turns the current row of an IInnovatorDataSet into a RelationshipTypeInfo. String columns that
 * come back null become empty strings, flag columns go through Conversions.ToBoolean, and numeric
 * columns become nullable integers so that a database NULL stays distinct from zero.
 * RelationshipTypesInfoCreator calls it once per row of its query, whose column aliases are the
 * names read here.
 */
namespace Aras.Server.Core {
    using Aras.Server.Core.Abstractions.Internal;
    using Aras.Server.Core.DBClasses;
    using Aras.VisualBasic.CompilerServices;

    internal static class RelationshipTypeInfoCreator {
        #region Static Methods

        internal static RelationshipTypeInfo Create(IInnovatorDataSet rs) {
            // Replacing null with "" keeps every string property non-null. SetUpdateParentOnDelete
            // and the dictionary keys in RelationshipTypesInfo rely on that.
            string itemTypeName = rs.GetValue<string>("itemtype_name") ?? "";
            string instanceData = rs.GetValue<string>("instance_data") ?? "";
            string parentItemTypeName = rs.GetValue<string>("parent_itemtype_name") ?? "";
            string parentInstanceData = rs.GetValue<string>("parent_instance_data") ?? "";
            string relatedItemTypeName = rs.GetValue<string>("related_itemtype_name") ?? "";
            string relatedInstanceData = rs.GetValue<string>("related_instance_data") ?? "";
            string name = rs.GetValue<string>("name") ?? "";
            string relationshipId = rs.GetValue<string>("relationship_id") ?? "";
            string label = rs.GetValue<string>("label") ?? "";
            string id = rs.GetValue<string>("id") ?? "";
            string sourceId = rs.GetValue<string>("source_id") ?? "";
            string relatedId = rs.GetValue<string>("related_id") ?? "";
            string behavior = rs.GetValue<string>("behavior") ?? "";
            string gridView = rs.GetValue<string>("grid_view") ?? "";
            bool useSrcAccess = Conversions.ToBoolean(rs["use_src_access", false]);
            bool relatedIsDependent = Conversions.ToBoolean(rs["related_is_dependent", false]);
            bool isListType = Conversions.ToBoolean(rs["is_list_type", false]);
            bool autoSearch = Conversions.ToBoolean(rs["auto_search", false]);
            bool hideInAll = Conversions.ToBoolean(rs["hide_in_all", false]);
            // For example, a NULL min_occurs gives MinOccurs = null, while a stored 0 gives 0.
            int? minOccurs = GetIntegerValue(rs["min_occurs"]);
            int? maxOccurs = GetIntegerValue(rs["max_occurs"]);
            int? defaultPageSize = GetIntegerValue(rs["default_page_size"]);
            int? sortOrder = GetIntegerValue(rs["sort_order"]);

            return new RelationshipTypeInfo(
                itemTypeName,
                instanceData,
                parentItemTypeName,
                parentInstanceData,
                relatedItemTypeName,
                relatedInstanceData,
                name,
                relationshipId,
                label,
                id,
                sourceId,
                relatedId,
                behavior,
                gridView,
                useSrcAccess,
                relatedIsDependent,
                isListType,
                autoSearch,
                hideInAll,
                minOccurs,
                maxOccurs,
                defaultPageSize,
                sortOrder);
        }

        /// <summary>
        /// DBNull maps to null. Any other value is converted with Conversions.ToInteger.
        /// </summary>
        private static int? GetIntegerValue(object value) {
            return System.Convert.IsDBNull(value) ? null : Conversions.ToInteger(value);
        }
        #endregion
    }
}
