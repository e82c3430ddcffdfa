/*
 * Serializes a RelationshipTypeInfo into an Item XmlElement created by the given document but not
 * appended to it. Each property becomes one attribute, named like the matching query column alias.
 * Three AddAttribute overloads decide how each kind of value is written, and the compiler picks
 * the overload from the property's static type.
 */
namespace Aras.Server.Core {
    using System;
    using System.Xml;

    internal static class RelationshipTypeInfoExtensions {
        #region Constants

        /// <summary>
        /// Booleans are written as "1" and "0" rather than as true and false.
        /// </summary>
        private const string StrTrue = "1";
        private const string StrFalse = "0";

        #endregion
        #region Extensions Methods

        [Obsolete("Obsolete starting from 12.0. Consider to use 'Aras.Server.Core.ObjectModel.Serialization' instead.")]
        internal static XmlElement ToXml(this RelationshipTypeInfo relationshipType, XmlDocument dom) {
            XmlElement item = dom.CreateElement("Item");

            AddAttribute(item, "itemtype_name", relationshipType.ItemTypeName);
            AddAttribute(item, "instance_data", relationshipType.InstanceData);
            AddAttribute(item, "parent_itemtype_name", relationshipType.ParentItemTypeName);
            AddAttribute(item, "parent_instance_data", relationshipType.ParentInstanceData);
            AddAttribute(item, "related_itemtype_name", relationshipType.RelatedItemTypeName);
            AddAttribute(item, "related_instance_data", relationshipType.RelatedInstanceData);
            AddAttribute(item, "name", relationshipType.Name);
            AddAttribute(item, "relationship_id", relationshipType.RelationshipId);
            AddAttribute(item, "label", relationshipType.Label);
            AddAttribute(item, "id", relationshipType.Id);
            AddAttribute(item, "source_id", relationshipType.SourceId);
            AddAttribute(item, "related_id", relationshipType.RelatedId);
            AddAttribute(item, "behavior", relationshipType.Behavior);
            AddAttribute(item, "grid_view", relationshipType.GridView);
            // Nullable integers are left out entirely when null. For example, a MaxOccurs of null
            // writes no max_occurs attribute, while 0 writes max_occurs="0".
            AddAttribute(item, "min_occurs", relationshipType.MinOccurs);
            AddAttribute(item, "max_occurs", relationshipType.MaxOccurs);
            AddAttribute(item, "default_page_size", relationshipType.DefaultPageSize);
            AddAttribute(item, "sort_order", relationshipType.SortOrder);
            // Boolean attributes are always written. For example, HideInAll false gives
            // hide_in_all="0".
            AddAttribute(item, "use_src_access", relationshipType.UseSrcAccess);
            AddAttribute(item, "related_is_dependent", relationshipType.RelatedIsDependent);
            AddAttribute(item, "is_list_type", relationshipType.IsListType);
            AddAttribute(item, "auto_search", relationshipType.AutoSearch);
            AddAttribute(item, "hide_in_all", relationshipType.HideInAll);

            return item;
        }

        private static void AddAttribute(XmlElement elem, string name, int? val) {
            if (val != null)
                elem.SetAttribute(name, Convert.ToString(val));
        }

        private static void AddAttribute(XmlElement elem, string name, bool field) {
            elem.SetAttribute(name, field ? StrTrue : StrFalse);
        }

        /// <summary>
        /// Null strings are skipped, but empty strings still produce an attribute with an empty
        /// value. Values from RelationshipTypeInfoCreator are never null, so for those every string
        /// attribute appears.
        /// </summary>
        private static void AddAttribute(XmlElement elem, string name, string val) {
            if (val != null)
                elem.SetAttribute(name, val);
        }

        #endregion
    }
}
