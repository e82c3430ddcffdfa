using System.Xml;

namespace Aras.Server.Core
{
    /// <summary>
    /// Cached item type definitions, looked up by id, name or request item.
    /// </summary>
    internal interface ICacheItemType
    {
        /// <summary>
        /// The type attribute takes precedence over typeId; when both are empty, the call throws.
        /// </summary>
        ItemTypeInfo GetItemType(XmlElement item);
        ItemTypeInfo GetItemType(CriteriaType criteriaType, string criteria);
        ItemTypeInfo TryGetItemType(CriteriaType criteriaType, string criteria);
        ItemTypeInfo TryGetItemType(CriteriaType criteriaType, string criteria, bool doCacheNullValue);
        string GetItemTypeId(string name);
    }
}
