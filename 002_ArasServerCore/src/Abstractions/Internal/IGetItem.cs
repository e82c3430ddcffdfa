/*
 * Declares the item-reading contract: overloads that fill, return or query items as XmlDocument
 * results, builders for the select SQL and its column list, and lookups that read ids or raw rows
 * from the database. Many members write into a caller-supplied outDom or responseDom instead of
 * returning a value, so the caller creates and owns that document. Requests arrive either as
 * XmlDocument or XmlElement criteria, or as an ItemTypeInfo with an id list or ItemCriteria.
 */
using System.Collections.Generic;
using System.Xml;

namespace Aras.Server.Core.Abstractions.Internal
{
    internal interface IGetItem
    {
        void FillItem(ItemTypeInfo itemType, IList<string> idlist, string serverEvent, string language, string levels, string doExpandRelated, XmlDocument outDom);
        /// <summary>
        /// Same as the overload above plus selectAttr; both take levels and doExpandRelated as
        /// strings and write into outDom rather than returning.
        /// </summary>
        void FillItem(ItemTypeInfo itemType, IList<string> idlist, string selectAttr, string serverEvent, string language, string levels, string doExpandRelated, XmlDocument outDom);
        void GetSingleItem(string itemTypeName, string itemId, string selectProperties, XmlDocument outDom);
        XmlDocument GetItem(ItemTypeInfo itemType, string[] idlist, string selectAttr, string serverEvent, string language, string levels);
        IQueryDataInfo GetSelectSql(ItemTypeInfo itemType, XmlElement item, bool maxGeneration, bool ignorePermissions);
        IQueryDataInfo GetSelectSql(ItemTypeInfo itemType, XmlElement item, bool maxGeneration, bool ignorePermissions, string permissionType);
        XmlDocument GetItem(XmlDocument itemDom);
        void GetItem(XmlDocument itemDom, XmlDocument passedResponseDom);
        /// <summary>
        /// curLevel and maxLevel bound how deep nested reads go, and forceIgnorePermissions lets
        /// the caller ask for permission checks to be skipped on this call.
        /// </summary>
        void GetItem_Implementation(XmlElement criteriaItem, bool maxGeneration, int curLevel, int maxLevel, bool forceIgnorePermissions, XmlDocument outDom);
        XmlDocument GetItemByCriteria(string itemTypeName, CriteriaType criteriaType, string criteriaValue, string selectAttribute);
        void GetItemRelationships(XmlDocument inDom, XmlDocument outDom);
        /// <summary>
        /// Unlike the two IQueryDataInfo overloads, returns the concrete QueryDataInfo and takes
        /// the column list to select; withoutOrder defaults to false and permissionType to null, so
        /// callers may omit both.
        /// </summary>
        QueryDataInfo GetSelectSql(ItemTypeInfo itemType, XmlElement item, bool maxGeneration, bool ignorePermissions, IList<SelectedColumnInfo> allColumnsInfo, bool withoutOrder = false, string permissionType = null);
        void GetItemLastVersion(XmlDocument itemDom, XmlDocument responseDom);
        void GetItemAllVersions(XmlDocument itemDom, XmlDocument responseDom);
        List<SelectedColumnInfo> GetColumnsToSelect(ItemTypeInfo itemType, IList<SubSelect> props2Select, ICollection<string> languages2Select, bool excludeStdProps);
        void GetRelatedItem(XmlDocument itemDom, XmlDocument responseDom);
        string[] GetItemIdsByItemCriteria(XmlElement item, ItemTypeInfo itemType);
        string[] GetItemIdsByItemCriteria(ItemTypeInfo itemType, ItemCriteria itemCriteria);
        string GetIsCurrentItemId(ItemTypeInfo itemTypeInfo, string itemId);
        InnovatorDataSet GetItemInfoFromDatabase(ItemTypeInfo itemType, IList<string> propertiesToSelect, ItemCriteria itemCriteria);
        /// <summary>
        /// doThrowException and ignorePermissions both default to true, so a call that omits them
        /// behaves like the three-argument overload above.
        /// </summary>
        InnovatorDataSet GetItemInfoFromDatabase(ItemTypeInfo itemType, IList<string> propertiesToSelect, ItemCriteria itemCriteria, bool doThrowException = true, bool ignorePermissions = true);
        InnovatorDataSet GetItemInfoFromDatabaseById(ItemTypeInfo itemType, IList<string> propertiesToSelect, string id);
        InnovatorDataSet GetItemInfoFromDatabaseWithPermissionsCheck(ItemTypeInfo itemType, IList<string> propertiesToSelect, ItemCriteria itemCriteria);
        InnovatorDataSet GetItemInfoFromDatabase(IList<SelectedColumnInfo> allColumnsInfo, ItemTypeInfo itemType, IEnumerable<string> idlist);
        /// <summary>
        /// criteriaItem and outDom are passed by ref, so the implementation may replace either
        /// object and the caller then sees the new reference.
        /// </summary>
        void CallGetItemAndDoNotIgnorePermissions(ref XmlElement criteriaItem, bool maxGeneration, int curLevel, int maxLevel, ref XmlDocument outDom);
        XmlDocument GetItemWithPropertyConditions(XmlDocument itemDom);
        void SetDoGetItemAttribute(XmlElement item);
        string GetRelId(XmlElement parentItem, string tagName);
        XmlElement GetItemCondition(PropertyInfo propertyInfo, XmlElement item);
    }
}
