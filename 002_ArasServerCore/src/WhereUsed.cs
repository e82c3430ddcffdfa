/*
 * Finds which items reference a given item. GetItemWhereUsed reads the request item's type, gets a
 * strategy from WhereUsedImplementationFactory along with this object's services and itself, and
 * lets that strategy write the response. GetPropertiesByDataSource lists the properties that point
 * at a set of ItemType ids, adding extended properties when that type exists.
 * GetItemWhereUsedLegacy queries the database directly instead: it finds the properties that point
 * at the request item's type, then scans each owning type's table for rows that hold the request
 * id.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using Aras.Server.Core.Abstractions.Internal;
using Aras.Server.Core.AccessControl.Mandatory;
using Aras.Server.Core.GetItem.QueryDataInfo;

namespace Aras.Server.Core
{
    internal class WhereUsed: IWhereUsed
    {
        private readonly ICacheItemType _cacheItemType;
        private readonly ICacheRelationshipType _cacheRelationshipType;
        private readonly ICacheXProperties _cacheXProperties;
        private readonly IDatabase _database;
        private readonly IErrorLookup _errorLookup;
        private readonly IGetItem _getItem;
        private readonly ILogonUserInfo _logonUserInfo;
        private readonly IPermissions _permissions;
        private readonly IEnvironmentAttributeModule _environmentAttributeModule;
        private readonly IQueryDataInfoFactory _queryDataInfoFactory;

        public WhereUsed(ICacheItemType cacheItemType,
            ICacheRelationshipType cacheRelationshipType,
            ICacheXProperties cacheXProperties,
            IDatabase database,
            IErrorLookup errorLookup,
            IGetItem getItem,
            ILogonUserInfo logonUserInfo,
            IPermissions permissions,
            IEnvironmentAttributeModule environmentAttributeModule,
            IQueryDataInfoFactory queryDataInfoFactory)
        {
            _cacheItemType = cacheItemType;
            _cacheRelationshipType = cacheRelationshipType;
            _cacheXProperties = cacheXProperties;
            _database = database;
            _errorLookup = errorLookup;
            _getItem = getItem;
            _permissions = permissions;
            _environmentAttributeModule = environmentAttributeModule;
            _queryDataInfoFactory = queryDataInfoFactory;
            _logonUserInfo = logonUserInfo;
        }

        /// <summary>
        /// The DATA_SOURCE filter comes from ItemCriteria over allTypeIds, and the same criteria
        /// object is also added to the parameter list. addItemTypeProps is spliced raw into every
        /// SELECT list, so it must be empty or a comma-led list of i columns. Using the same text
        /// in each branch keeps the UNION column counts equal.
        /// </summary>
        public InnovatorDataSet GetPropertiesByDataSource(
            string addItemTypeProps, IList<string> allTypeIds)
        {
            var itCriteria = new ItemCriteria(_errorLookup, "p.[DATA_SOURCE]", allTypeIds);
            var sql = $@"
SELECT p.[NAME] AS [PROP_NAME], 
       p.[ID] AS [PROP_ID],
       i.[ID] AS [ITEMTYPE_ID],
       i.[NAME] AS [ITEMTYPENAME],
       i.[INSTANCE_DATA], 
       i.[IMPLEMENTATION_TYPE] {addItemTypeProps}
FROM   {_database.InnDatabase.GetTableName("Property")} p INNER JOIN 
       {_database.InnDatabase.GetTableName("ItemType")} i ON p.[SOURCE_ID] = i.[ID] 
WHERE  {itCriteria.SqlClause}
       AND p.[NAME] NOT IN (@p1, @p2, @p3, @p4, @p5) 
       AND i.[IMPLEMENTATION_TYPE] <> @polymorphic 
       AND p.[DATA_TYPE] = @item";

            // The extended-property branches are added only when an xPropertyDefinition ItemType
            // is cached. They match xProperties bound to an ItemType either directly or through a
            // classification tree, and filter only by data source. The set operators run left to
            // right, so the closing UNION also removes duplicates kept by UNION ALL, and ORDER BY
            // applies only in this case.
            if (_cacheItemType.TryGetItemType(CriteriaType.Name, "xPropertyDefinition") != null)
            {
                sql += $@"
UNION ALL
SELECT p.[NAME] AS [PROP_NAME], 
       p.[ID] AS [PROP_ID],
       i.[ID] AS [ITEMTYPE_ID],
       i.[NAME] AS [ITEMTYPENAME],
       i.[INSTANCE_DATA], 
       i.[IMPLEMENTATION_TYPE] {addItemTypeProps}
FROM   {_database.InnDatabase.GetTableName("xPropertyDefinition")} p INNER JOIN 
       {_database.InnDatabase.GetTableName("ItemType_xPropertyDefinition")} i_p ON i_p.RELATED_ID = p.ID INNER JOIN 
       {_database.InnDatabase.GetTableName("ItemType")} i ON i_p.SOURCE_ID = i.ID 
WHERE  {itCriteria.SqlClause}
UNION
SELECT p.[NAME] AS [PROP_NAME], 
       p.[ID] AS [PROP_ID],
       i.[ID] AS [ITEMTYPE_ID],
       i.[NAME] AS [ITEMTYPENAME],
       i.[INSTANCE_DATA], 
       i.[IMPLEMENTATION_TYPE] {addItemTypeProps}
FROM   {_database.InnDatabase.GetTableName("xPropertyDefinition")} p INNER JOIN 
       {_database.InnDatabase.GetTableName("XCLASS_XPROPERTYDEFINITION")} xc_p ON xc_p.RELATED_ID = p.ID INNER JOIN 
       {_database.InnDatabase.GetTableName("XClass")} xc ON xc.ID = xc_p.SOURCE_ID INNER JOIN 
       {_database.InnDatabase.GetTableName("xClassificationTree")} xt ON xt.ID = xc.SOURCE_ID INNER JOIN 
       {_database.InnDatabase.GetTableName("xClassificationTree_ItemType")} xt_i ON xt_i.SOURCE_ID = xt.ID INNER JOIN 
       {_database.InnDatabase.GetTableName("ItemType")} i ON xt_i.RELATED_ID = i.ID 
WHERE  {itCriteria.SqlClause}
ORDER BY i.[NAME], p.[ID]"
                ;
            }

            // The five excluded system names, the polymorphic implementation type and the item
            // data type are bound as string parameters rather than written into the SQL.
            var parms = new InnovatorDBCommandParameterCollection
            {
                itCriteria,
                {"@polymorphic", InnovatorDataType.string_, "polymorphic"},
                {"@p1", InnovatorDataType.string_, "source_id"},
                {"@p2", InnovatorDataType.string_, "id"},
                {"@p3", InnovatorDataType.string_, "config_id"},
                {"@p4", InnovatorDataType.string_, "related_id"},
                {"@p5", InnovatorDataType.string_, "propertytype_id"},
                {"@item", InnovatorDataType.string_, "item"}
            };
            return _database.InnDatabase.ExecuteSelectCommand(sql, parms);
        }

        /// <summary>
        /// Both documents are required. Only the request item's type attribute chooses the
        /// strategy, and the strategy receives the database at call time.
        /// </summary>
        public void GetItemWhereUsed(XmlDocument itemDom, XmlDocument responseDom)
        {
            if (itemDom == null)
            {
                throw new ArgumentNullException(nameof(itemDom));
            }

            if (responseDom == null)
            {
                throw new ArgumentNullException(nameof(responseDom));
            }

            var whereUsedImplementation = WhereUsedImplementationFactory.GetWhereUsedImplementation(
                Soap.GetNotNullRequestItem(itemDom, _errorLookup).GetAttribute("type"),
                _cacheItemType,
                _cacheRelationshipType,
                _cacheXProperties,
                _errorLookup,
                _getItem,
                _permissions,
                _environmentAttributeModule,
                _logonUserInfo,
                this,
                _queryDataInfoFactory);
            whereUsedImplementation.GetWhereUsed(itemDom, responseDom, _database);
        }

        /// <summary>
        /// Requires the request item to have a non-empty id. Results go into the envelope from
        /// Soap.MakeBordersImplementation, one Item element per distinct id.
        /// </summary>
        public void GetItemWhereUsedLegacy(
            XmlDocument inDom,
            XmlDocument outDom)
        {
            if (inDom == null)
            {
                throw new ArgumentNullException(nameof(inDom));
            }
            if (outDom == null)
            {
                throw new ArgumentNullException(nameof(outDom));
            }
            var inItem = Soap.GetNotNullRequestItem(inDom, _errorLookup);
            //search item type
            var searchItemType = _cacheItemType.GetItemType(inItem);
            var database = _database.InnDatabase;
            var searchId = inItem.GetNotEmptyId(_errorLookup);
            // Selects properties whose DATA_SOURCE is the request item's ItemType, joined to their
            // owning ItemType, and excludes the owner whose id is bound to @search_center_it_id.
            // Each row gives a type name and a column name.
            var sql = $@"SELECT [NAME], 
[INSTANCE_DATA], 
[NAME2] 
FROM   {database.GetTableName("ITEMTYPE")}, 
(SELECT [SOURCE_ID] AS [ID2], 
[NAME]      AS [NAME2] 
FROM   {database.GetTableName("PROPERTY")}
WHERE  [DATA_SOURCE] = @id) AS [A1] 
WHERE  ITEMTYPE.[ID] = [A1].[ID2] 
AND    [A1].[ID2] <> @search_center_it_id ";
            var parms = new InnovatorDBCommandParameterCollection
            {
                {"@id", InnovatorDataType.item_, searchItemType.Id},
                {"@search_center_it_id", InnovatorDataType.item_, "B5048D604A6A4D53B3FC6C3BF3D81157"}
            };
            var rs = database.ExecuteSelectCommand(sql, parms);

            var outElem = Soap.MakeBordersImplementation(outDom);
            var idStorage = new List<string>();

            while (!rs.Eof)
            {
                var iTypeName = rs.GetValue<string>("name");
                var propName = rs.GetValue<string>("name2");
                searchItemType = _cacheItemType.GetItemType(CriteriaType.Name, iTypeName);
                // searchItemType is reassigned to the owning type, whose INSTANCE_DATA names the
                // table to scan. The property name is quoted because it becomes a column
                // identifier.
                var tableName = database.GetTableName(searchItemType.InstanceData);
                sql = $@"SELECT [ID] 
FROM   {tableName}
WHERE  {database.QuoteName(propName)} = @id";
                // The parameter collection is reused: its first entry, @id, is rebound from the
                // type id to the searched item id, so the second query finds rows whose property
                // column holds that item.
                parms[0].Value = searchId;
                var rs2 = database.ExecuteSelectCommand(sql, parms);
                while (!rs2.Eof)
                {
                    var id = rs2.GetValue<string>(0);
                    // Deduplication is by id alone, across all types. An item that references the
                    // searched id through two properties is emitted once, with the type from the
                    // first row that found it. The List lookup is linear, so the cost grows with
                    // the square of the result count.
                    if (!idStorage.Contains(id))
                    {
                        idStorage.Add(id);
                        var itemElem = outDom.CreateElement("Item");
                        itemElem.SetAttribute("id", id);
                        itemElem.SetAttribute("type", iTypeName);
                        outElem.AppendChild(itemElem);
                    }
                    rs2.MoveNext();
                }
                rs.MoveNext();
            }
        }
    }
}
