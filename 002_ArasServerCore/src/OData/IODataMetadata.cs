/*
 * Declares the item type metadata lookups used by the OData code: related item types, names by id,
 * polymorphism, versionability, relationship display names and several sets of property and
 * relationship names. Each name set comes back as a HashSet<string>, so its names are distinct and
 * membership checks are cheap.
 */
using System.Collections.Generic;
using System.Xml;

namespace Aras.Server.Core.OData
{
    interface IODataMetadata
    {
        string GetTypeOfRelatedItem(string itemTypeName, string propertyName);
        string GetItemTypeNameById(string itemtypeId);
        bool IsPolymorphic(string itemTypeName);
        HashSet<string> GetRelationshipsNamesForItemType(string itemTypeName);
        HashSet<string> GetItemPropertiesNamesForItemType(string itemTypeName);
        HashSet<string> GetPropertiesNamesForItemType(string itemTypeName);
        HashSet<string> GetXPropertiesNamesForItemType(string itemTypeName);
        HashSet<string> GetPropertiesAndXPropertiesNamesForItemType(string itemTypeName);
        /// <summary>
        /// Unlike the name sets, this maps each property name to its InnovatorPropertyInfo.
        /// </summary>
        IDictionary<string, InnovatorPropertyInfo> GetPropertiesForItemType(string itemTypeName);
        HashSet<string> GetAllPropertiesAndRelationshipsNamesForItemType(string itemTypeName);
        HashSet<string> GetItemPropertiesAndRelationshipsNamesForItemType(string itemTypeName);
        bool IsItemTypeVersionable(string itemTypeName);
        string GetDisplayNameForRelationship(string relationshipName, XmlNode itemNode);
    }
}
