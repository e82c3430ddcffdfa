/*
 * Shared helpers for item type update handling. They read the relationship flag, the versionable
 * flag and the versioning discipline from item XML, find or add a Relationships element, and turn
 * an item type name into a table name.
 */
using System;
using System.Xml;
using Aras.Server.Core;
using System.Globalization;
using Aras.Server.Core.MetaData;

namespace Aras.Server.Core.MetaData.ItemType.Events.ItemType
{
    internal static class Helper
    {
        internal const string VersioningDisciplinePropertyName = "manual_versioning";

        internal static bool GetIsRelationship(XmlNode item)
        {
            var nodeValue = BaseXml.GetNodeElement(item, "is_relationship");
            // Only the exact text 1 counts as true; a missing element, 0 or any other text gives
            // false.
            var isRelationship = String.Equals(nodeValue, "1", StringComparison.Ordinal);

            return isRelationship;
        }

        internal static bool GetIsVersionable(XmlElement item)
        {
            var nodeValue = BaseXml.GetNodeElement(item, "is_versionable");
            var isVersionable = String.Equals(nodeValue, "1", StringComparison.Ordinal);

            return isVersionable;
        }

        internal static VersioningDisciplineType GetVersioningDiscipline(XmlNode item)
        {
            var nodeValue = BaseXml.GetNodeElement(item, VersioningDisciplinePropertyName);
            var versioningDiscipline = VersioningDisciplineTypeHelper.ToEnum(nodeValue);

            return versioningDiscipline;
        }

        internal static XmlNode GetOrCreateRelationshipsTag(XmlNode item)
        {
            var relationshipsTag = item.SelectSingleNode("Relationships");
            if (relationshipsTag == null)
            {
                // Only a direct child named Relationships is reused; otherwise a new empty one is
                // appended to the item and returned.
                relationshipsTag = item.AppendChild(item.OwnerDocument.CreateElement("Relationships"));
            }

            return relationshipsTag;
        }

        internal static string GenerateTableName(string itemTypeName)
        {
            // Example: Part Doc becomes PART_DOC. Only spaces are replaced, and upper-casing
            // ignores the server culture.
            return itemTypeName.Replace(" ", "_").ToUpper(CultureInfo.InvariantCulture);
        }
    }
}
