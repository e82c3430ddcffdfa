/*
 * Declares the item retrieval contract. Its entry points take a query XmlDocument and either
 * return a response or fill one. It has builders that produce select SQL descriptions as
 * IQueryDataInfo or QueryDataInfo, and lookups that read item data from the database into
 * InnovatorDataSet results. Most calls come in overload families that differ by a select
 * attribute, a permission type or a flag to ignore permissions.
 */
using System.Collections.Generic;
using System.Xml;

namespace Aras.Server.Core
{
    internal interface IGetItem
    {
        void Initialize();
        /// <summary>
        /// The two FillItem overloads differ only in the selectAttr argument. In both, levels and
        /// doExpandRelated are passed as strings, not as numbers or booleans.
        /// </summary>
        void FillItem(ItemTypeInfo itemType, IList<string> idlist, string serverEvent, string language, string levels, string doExpandRelated, XmlDocument outDom);
        void FillItem(ItemTypeInfo itemType, IList<string> idlist, string selectAttr, string serverEvent, string language, string levels, string doExpandRelated, XmlDocument outDom);
        void GetSingleItem(string itemTypeName, string itemId, string selectProperties, XmlDocument outDom);
        XmlDocument GetItem(ItemTypeInfo itemType, string[] idlist, string selectAttr, string serverEvent, string language, string levels);
        /// <summary>
        /// These two GetSelectSql overloads return IQueryDataInfo and differ only in the
        /// permissionType argument.
        /// </summary>
        IQueryDataInfo GetSelectSql(ItemTypeInfo itemType, XmlElement item, bool maxGeneration, bool ignorePermissions);
        IQueryDataInfo GetSelectSql(ItemTypeInfo itemType, XmlElement item, bool maxGeneration, bool ignorePermissions, string permissionType);
        XmlDocument GetItem(XmlDocument itemDom);
        void GetItem(XmlDocument itemDom, XmlDocument passedResponseDom);
        /// <summary>
        /// Here curLevel and maxLevel are integers, unlike the string levels argument on FillItem
        /// and GetItem.
        /// </summary>
        void GetItem_Implementation(XmlElement criteriaItem, bool maxGeneration, int curLevel, int maxLevel, bool forceIgnorePermissions, XmlDocument outDom);
        XmlDocument GetItemByCriteria(string itemTypeName, CriteriaType criteriaType, string criteriaValue, string selectAttribute);
        void GetItemRelationships(XmlDocument inDom, XmlDocument outDom);
        /// <summary>
        /// This GetSelectSql overload returns the concrete QueryDataInfo and takes the column list
        /// to select. It defaults withoutOrder to false and permissionType to null.
        /// </summary>
        QueryDataInfo GetSelectSql(ItemTypeInfo itemType, XmlElement item, bool maxGeneration, bool ignorePermissions, IList<SelectedColumnInfo> allColumnsInfo, bool withoutOrder = false, string permissionType = null);
        void GetItemLastVersion(XmlDocument itemDom, XmlDocument responseDom);
        void GetItemAllVersions(XmlDocument itemDom, XmlDocument responseDom);
        List<SelectedColumnInfo> GetColumnsToSelect(ItemTypeInfo itemType, IList<SubSelect> props2Select, ICollection<string> languages2Select, bool excludeStdProps);
        void GetRelatedItem(XmlDocument itemDom, XmlDocument responseDom);
        /// <summary>
        /// Item ids can be resolved from an XmlElement or from an ItemCriteria object. Both forms
        /// return a string array.
        /// </summary>
        string[] GetItemIdsByItemCriteria(XmlElement item, ItemTypeInfo itemType);
        string[] GetItemIdsByItemCriteria(ItemTypeInfo itemType, ItemCriteria itemCriteria);
        string GetIsCurrentItemId(ItemTypeInfo itemTypeInfo, string itemId);
        InnovatorDataSet GetItemInfoFromDatabase(ItemTypeInfo itemType, IList<string> propertiesToSelect,
            ItemCriteria itemCriteria);
        /// <summary>
        /// Both doThrowException and ignorePermissions default to true. A call with only three
        /// arguments binds to the overload above, because C# prefers the candidate that needs no
        /// default values filled in.
        /// </summary>
        InnovatorDataSet GetItemInfoFromDatabase(ItemTypeInfo itemType, IList<string> propertiesToSelect, ItemCriteria itemCriteria, bool doThrowException = true, bool ignorePermissions = true);
        /// <summary>
        /// Takes a single id instead of an ItemCriteria object. The variant below takes criteria
        /// but has no permission flag.
        /// </summary>
        InnovatorDataSet GetItemInfoFromDatabaseById(ItemTypeInfo itemType, IList<string> propertiesToSelect, string id);
        InnovatorDataSet GetItemInfoFromDatabaseWithPermissionsCheck(ItemTypeInfo itemType, IList<string> propertiesToSelect, ItemCriteria itemCriteria);
        /// <summary>
        /// Both criteriaItem and outDom are passed by ref, so the implementation may replace the
        /// element and document objects the caller holds.
        /// </summary>
        void CallGetItemAndDoNotIgnorePermissions(ref XmlElement criteriaItem, bool maxGeneration, int curLevel, int maxLevel, ref XmlDocument outDom);
        XmlDocument GetItemWithPropertyConditions(XmlDocument itemDom);
        void SetDoGetItemAttribute(XmlElement item);
        string GetRelId(XmlElement parentItem, string tagName);
        XmlElement GetItemCondition(PropertyInfo propertyInfo, XmlElement item);
    }
}
