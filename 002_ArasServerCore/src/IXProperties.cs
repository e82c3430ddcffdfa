/*
 * Gathers xProperty handling behind one contract. Definition members add columns, delete or update
 * definitions, and handle property and tree links to an ItemType being added, updated or deleted,
 * while item members copy, delete and migrate per-item data. Query members handle where clauses,
 * select lists and select attributes, and write members define explicit and class-specific
 * xProperties through a caller-supplied function that builds an InnovatorDBCommandParameter from
 * BaseGetDbCommandParameterArgs.
 */
using System.Collections.Generic;
using System.Xml;
using Aras.Server.Core.Abstractions.Internal;
using Aras.Server.Core.ExtendedClassification.DataMigration;

namespace Aras.Server.Core
{
    internal interface IXProperties
    {
        /// <summary>
        /// Deletes in bulk for a list of item ids of one item type.
        /// </summary>
        void DeleteXPropertiesForItems(ItemTypeInfo itemType, List<string> itemIds);
        /// <summary>
        /// withoutInactive is optional and defaults to false.
        /// </summary>
        ICollection<PropertyInfo> GetAllowedXProperties(string itemTypeId, bool withoutInactive = false);
        void AddXPropertyDefinitionColumns(XPropertyColumn xPropertyColumn, short maxCountOfXPropertiesInTable);
        void DeleteXPropDefinition(ICollection<PropertyInfo> propertiesInfo);
        void XPropertyToItemTypeAfterAdd(string propertyId, string itemtypeId);
        void XPropertyToItemTypeAfterUpdate(string propertyId);
        void HandleWhereClause(string whereClause, ItemTypeInfo itemType, QueryDataInfo queryDataInfo, bool ignorePermissions);
        void XPropertyToItemTypeAfterDelete(string sourceId, PropertyInfo xPropertyInfo);
        void CopyRowForItem(string itemTypeId, Dictionary<string, string> oldIdsNewIds);
        void XTreeToItemTypeAfterAdd(string relatedId);
        void XTreeToItemTypeAfterDelete(string sourceId, ItemTypeInfo relItemTypeInfo);
        void XPropertyDefinitionAfterUpdate(PropertyInfo oldItem, XPropertyColumn xPropertyColumnNew);
        void DefineExplicitXProperties(BaseGetDbCommandParameterArgs getDbCommandParameterArgs, System.Func<BaseGetDbCommandParameterArgs, InnovatorDBCommandParameter> getDbCommandParameterFunc, bool isAddRequest);
        /// <summary>
        /// This overload also takes the property map in the shape GetExplicitPropertiesToProcess
        /// returns, each property paired with an IsDefinedState and a BitwiseColumnOperation.
        /// </summary>
        void DefineExplicitXProperties(Dictionary<PropertyInfo, System.Tuple<IsDefinedState, BitwiseColumnOperation>> propsToProcess, BaseGetDbCommandParameterArgs getDbCommandParameterArgs, System.Func<BaseGetDbCommandParameterArgs, InnovatorDBCommandParameter> getDbCommandParameterFunc, bool isAddRequest);
        /// <summary>
        /// Takes class id, item id and item type directly instead of an args object, but uses the
        /// same parameter-building function.
        /// </summary>
        void DefineClassSpecificXProperties(string classId, string itemId, ItemTypeInfo itemType, System.Func<BaseGetDbCommandParameterArgs, InnovatorDBCommandParameter> getDbCommandParameterFunc);
        Dictionary<PropertyInfo, System.Tuple<IsDefinedState, BitwiseColumnOperation>> GetExplicitPropertiesToProcess(ItemTypeInfo itemType, XmlElement itemDom, IList<string> itemIds);
        bool IsXClassAllowedForItemType(string classId, string itemTypeId);
        /// <summary>
        /// Receives the same parameter-building function as the Define methods, plus an
        /// ignorePermissions switch.
        /// </summary>
        void XClassRelationshipsOnAfterApply(XmlElement itemNode, ItemTypeInfo sourceItemType,
            System.Func<BaseGetDbCommandParameterArgs, InnovatorDBCommandParameter> getDbCommandParameterFunc,
            bool ignorePermissions);
        bool IsXPropertiesSupported { get; }
        void RebuildSecuredFunction(string specificTable);
        /// <summary>
        /// permType is one of Can_Classify, Can_Unclassify or Can_Get_IsClassified.
        /// </summary>
        void CheckClassificationPermissions(XClassificationPermissionType permType, string classId, string sourceItemId, ItemTypeInfo itemType);
        PropertyInfo GetPropertyInfoForItemType(string itemTypeId, string propName);
        /// <summary>
        /// oldTreeInfo has the XTreeMigrationModel type that XTreePrepareForMigration returns.
        /// </summary>
        void XTreeProcessMigration(XTreeMigrationModel oldTreeInfo, string id, LanguagesList languagesList);
        XTreeMigrationModel XTreePrepareForMigration(string treeId);
        string GetContainerItemContextId(string itemId, string itemtypeId);
        System.Collections.Generic.IEnumerable<string> GetxClassAndAllDescendants(XmlElement xClassNode);
        void ProcessPropsToSelect(IList<SubSelect> props2Select, ItemTypeInfo itemType);
        void HandleCopiedXProperties(XmlElement copiedItem, ItemTypeInfo itemType);
        string GetSelectAttributeForDefinedXProperties(ItemTypeInfo itemType, System.Collections.Generic.IList<string> idList, string modifier);
        /// <summary>
        /// The xProperty part of the GetItemTypeForClient request; empty where xProperties are not
        /// supported.
        /// </summary>
        string ExtendGetItemTypeForClientByXProperties();
    }
}
