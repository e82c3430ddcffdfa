/*
 * Recomputes and stores the keyed_name column for items of chosen item types. Names arrive either
 * as a comma-separated ItemTypes list in a request or as a string array. They resolve to item type
 * records, whose ids are read from the database in pages and handed page by page to the per-type
 * rebuild. That rebuild builds each name by joining the values of properties that have a
 * keyed-name order with spaces, lets any GetKeyedName server event handlers replace it, trims it
 * to the stored length, tests it against the property pattern and writes the page with one UPDATE.
 * IsRebuildKeyedNameRequired applies the same selection rules.
 */
using Aras.Server.Core.Abstractions.Internal;
using Aras.Server.Core.DBClasses;
using Aras.Server.Core.SoapActions;
using Aras.VisualBasic.CompilerServices;
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Xml;

namespace Aras.Server.Core
{
    internal class KeyedName : IKeyedName
    {
        private readonly ICacheItemType _cacheItemType;
        private readonly ICacheProperties _cacheProperties;
        private readonly IInnovatorContext _contextII;
        private readonly IDatabase _database;
        private readonly IGetItem _getItem;
        private readonly IItemTypeModule _itemTypeModule;
        private readonly IPropertyValidator _propertyValidator;
        private readonly IServerEvents _serverEvents;
        private readonly ISoapActionNameTransformer _soapActionNameTransformer;

        public KeyedName(ICacheItemType cacheItemType, ICacheProperties cacheProperties, IInnovatorContext contextII, IDatabase database, IGetItem getItem, IItemTypeModule itemTypeModule, IPropertyValidator propertyValidator, IServerEvents serverEvents, ISoapActionNameTransformer soapActionNameTransformer)
        {
            _cacheItemType = cacheItemType;
            _cacheProperties = cacheProperties;
            _contextII = contextII;
            _database = database;
            _getItem = getItem;
            _itemTypeModule = itemTypeModule;
            _propertyValidator = propertyValidator;
            _serverEvents = serverEvents;
            _soapActionNameTransformer = soapActionNameTransformer;
        }

        /// <summary>
        /// Returns true when a GetKeyedName handler exists or keyed_name has a pattern. Otherwise
        /// it returns true only when the selectable properties are more than just "id": a lone "id"
        /// gives false, and so does an empty list.
        /// </summary>
        public bool IsRebuildKeyedNameRequired(ItemTypeInfo itemType)
        {
            if (_serverEvents.GetServerEventsHandlerMethodsFromCache(itemType.Id, "GetKeyedName").Count > 0)
            {
                return true;
            }

            if (!string.IsNullOrEmpty(itemType.GetProperty(_cacheProperties, "keyed_name").Pattern))
            {
                return true;
            }

            var properties = GetPropertiesToSelect(itemType);
            return properties.Count > 0 && (properties.Count > 1 || !string.Equals("id", properties[0].Name, StringComparison.Ordinal));
        }

        public void RebuildKeyedName(XmlNode inDom, XmlDocument outDom)
        {
            var itemTypesNode = (XmlElement)inDom.SelectSingleNode("//ItemTypes");
            if (itemTypesNode == null)
            {
                throw new TagIsNotFoundInRequestException("ItemTypes tag expected");
            }

            // The text is split on commas without trimming here; the array overload trims each
            // name and skips blank ones, so an empty ItemTypes tag rebuilds every item type.
            var itemTypes = itemTypesNode.InnerText;
            var aITNames = itemTypes.Split(',');
            RebuildKeyedName(aITNames);
            // The "ok" response is written only after the whole rebuild returns, so an exception
            // in any item type leaves no success message.
            Soap.MakeResponseMessage(outDom, "ok", _contextII.GetDecodedHeader("SOAPACTION"), _soapActionNameTransformer);
        }

        public void RebuildKeyedName(ItemTypeInfo itemType, IList<string> idlist)
        {
            // An empty page ends here without touching the database, such as the last page when
            // the row count is an exact multiple of the page size.
            if (idlist.Count == 0)
            {
                return;
            }

            var tableName = _database.InnDatabase.GetTableName(itemType);
            var pi = _cacheProperties.GetPropertyInfo(itemType.Id, "keyed_name");

            // The map holds one entry per distinct id, so a single-id page takes the single-row
            // UPDATE below and larger pages take the table-valued update.
            IDictionary<string, string> keyednames = CalculateKeyedName(itemType, idlist);

            if (keyednames.Count == 1)
            {
                var keyedname = keyednames.First();
                var id = keyedname.Key;
                var kn = keyedname.Value;
                // Each name is tested against the keyed_name pattern before any SQL for the page
                // runs.
                _propertyValidator.TestForPatternMistmatch(itemType, pi, kn);
                var prms = new InnovatorDBCommandParameterCollection
                {
                    {"@kn", InnovatorDataType.string_, kn},
                    {"@id", InnovatorDataType.item_, id}
                };
                // Only the table name is interpolated; the keyed name and the id are sent as typed
                // parameters.
                var query = FormattableString.Invariant($"UPDATE {tableName} SET [KEYED_NAME] = @kn WHERE [ID] = @id");
                _database.InnDatabase.ExecuteSQL(query, prms);
            }
            else
            {
                var conn_ = _database.InnDatabase;
                // Rows go into a DataTable with ID and KEYED_NAME columns, which is passed as a
                // structured parameter of the innovator IdKeyedNameTableType, so the whole page is
                // updated by one joined UPDATE.
                using (var tt = new DataTable {Locale = CultureInfo.InvariantCulture})
                {
                    tt.Columns.Add("ID", typeof(string));
                    tt.Columns.Add("KEYED_NAME", typeof(string));
                    foreach (var keyedname in keyednames)
                    {
                        var id = keyedname.Key;
                        var kn = keyedname.Value;
                        _propertyValidator.TestForPatternMistmatch(itemType, pi, kn);
                        tt.Rows.Add(id, kn);
                    }

                    var tableTypeName = SqlQueryHelper.GetSafeDbObjNameWithSchemaName("innovator", "IdKeyedNameTableType");
                    var prms = new InnovatorDBCommandParameterCollection();
                    prms.Add("@IdKeyedNameTable", InnovatorDataType.structured_, tableTypeName, tt);
                    var query = FormattableString.Invariant($@"
UPDATE {tableName}
SET    keyed_name = tmp.keyed_name
FROM   {tableName} it
	INNER JOIN @IdKeyedNameTable tmp
	ON it.id = tmp.id");
                    conn_.ExecuteSQL(query, prms);
                }
            }
        }

        public void RebuildKeyedName(string[] itemTypeNames) 
        {
            // The set ignores duplicates, so a type named twice, or a morph that is also named
            // directly, is rebuilt once.
            var subset_of_it_ids = new HashSet<string>(StringComparer.Ordinal);
            // Stays true only when every name is blank after trimming; that case switches to
            // rebuilding all item types read from the database.
            var all_its = true;
            for (var i = 0; i < itemTypeNames.Length; i++)
            {
                var sITName = itemTypeNames[i].Trim();
                if (string.IsNullOrEmpty(sITName))
                {
                    continue;
                }

                var itemType = _cacheItemType.GetItemType(CriteriaType.Name, sITName);
                all_its = false;
                // A polymorphic type contributes the ids of its morphae instead of its own id.
                if (itemType.ImplementationType == ImplementationType.Polymorphic) //polyitem?
                {
                    subset_of_it_ids.UnionWith(itemType.MorphaeRelatedIds);
                    continue;
                }

                subset_of_it_ids.Add(itemType.Id);
            }

            var list = new List<ItemTypeInfo>();

            if (all_its)
            {
                var rsItemTypes = _itemTypeModule.GetAllItemTypesFromDatabase();
                while(!rsItemTypes.Eof)
                {
                    var itId = rsItemTypes.GetValue<string>("id");
                    var itImplementationType = rsItemTypes.GetValue<string>("implementation_type");
                    var itemType = _cacheItemType.GetItemType(CriteriaType.Id, itId);
                    // пропускаем federated ItemTypes, так как они ссылаются на класс, который нужно менять, т.е. federated класс 
                    if (string.Equals("federated", itImplementationType, StringComparison.Ordinal) || !itemType.HasTable)
                    {
                        // Types without their own table are skipped as well; each skip path must
                        // call MoveNext itself, or the loop would never reach Eof.
                        rsItemTypes.MoveNext();
                        continue;
                    }

                    list.Add(itemType);
                    rsItemTypes.MoveNext();
                }
            }
            else
            {
                foreach (var id in subset_of_it_ids)
                {
                    list.Add(_cacheItemType.GetItemType(CriteriaType.Id, id));
                }
            }

            foreach (var itemType in list)
            {
                // Ids are fetched lazily, 10000 at a time, so each page's SELECT runs only after
                // the previous page has been rebuilt.
                var itemsIdsToUpdate = GetItemsIdsToUpdate(itemType, 10000);
                foreach (var sub in itemsIdsToUpdate)
                {
                    RebuildKeyedName(itemType, sub);
                }
            }

        }

        private IList<SubSelect> GetPropertiesToSelect(ItemTypeInfo itemType)
        {
            // When the type has GetKeyedName handlers, every selectable property is chosen so the
            // handler item carries them all; otherwise only properties with a keyed-name order are
            // chosen. keyed_name itself is always excluded.
            var itemtype_serverEvents = _serverEvents.GetServerEventsHandlerMethodsFromCache(itemType.Id, "GetKeyedName");

            var props = itemType.GetProperties(_cacheProperties);
            IList<SubSelect> ss = new List<SubSelect>(props.Count);

            foreach (var prop in props)
            {
                var propName = prop.Name;

                if (!prop.CanBeSelectedFromDatabase || string.Equals(propName, "keyed_name", StringComparison.Ordinal))
                {
                    continue;
                }

                if (prop.KeyedNameOrder != null || itemtype_serverEvents.Count > 0)
                {
                    ss.Add(new SubSelect(propName));
                }
            }

            return ss;
        }

        private Dictionary<string, string> CalculateKeyedName(ItemTypeInfo itemType, IList<string> idlist)
        {
            var itemTypeId = itemType.Id;
            var itemtype_serverEvents = _serverEvents.GetServerEventsHandlerMethodsFromCache(itemTypeId, "GetKeyedName");
            
            // Every id starts mapped to itself, so an id whose row is not returned, or whose
            // computed name is empty, keeps its id as the keyed name. Duplicate ids make
            // ToDictionary throw.
            Dictionary<string, string> keyednames = idlist.ToDictionary(id => id);

            XmlDocument itemdom = null;
            XmlElement item = null;
            // One handler item is created per call and reused for every row; only its id attribute
            // and property elements change from row to row.
            if (itemtype_serverEvents.Count > 0)
            {
                
                itemdom = BaseXml.CreateNewXMLDocument("<Item/>");
                item = itemdom.DocumentElement;
                item.SetAttribute("type", itemType.Name);
            }

            var ss = GetPropertiesToSelect(itemType); // Resulting subject is a set of ItemTypes attributes from proptble.
            // With no properties to select, "id" alone is requested so that the query still
            // returns each row's id.
            if (ss.Count == 0) // requires select 
            {
                ss = new List<SubSelect>(1);
                ss.Add(new SubSelect("id"));
            }

            var selectedProps = _getItem.GetColumnsToSelect(itemType, ss, new List<string>(), false);

            var kn_for_pattern = _cacheProperties.GetPropertyInfo(itemType.Id, "keyed_name");
            var kn_maxLen = Convert.ToInt32(kn_for_pattern.StoredLength, NumberFormatInfo.InvariantInfo);

            var rsItems = _getItem.GetItemInfoFromDatabase(selectedProps, itemType, idlist);
            while (!rsItems.Eof)
            {
                var items_knProps = new List<string>(selectedProps.Count);
                foreach (var selectedProp in selectedProps)
                {
                    var pi = selectedProp.Prop;
                    var propName = pi.Name;

                    string val;
                    // List properties take their keyed-name part from the aliased keyed-name
                    // column rather than from the column named after the property.
                    if (pi.DataType == InnovatorDataType.list_)
                    {
                        var aliasKey = new ItemPropertyInfoSqlQueryBuilder(pi).GetAliasForKeyedNameColumn(propName);
                        val = rsItems[aliasKey]?.ToString();
                    }
                    else
                    {
                        val = Conversions.ToString(rsItems[propName]);
                    }

                    // A null value adds nothing to the name, and any earlier row's value for it is
                    // removed from the handler item.
                    if (val == null)
                    {
                        var previousValue = item?[propName];
                        if (previousValue != null)
                        {
                            item.RemoveChild(previousValue);
                        }
                        continue;
                    }
                    if (itemtype_serverEvents.Count > 0)
                    {
                        // The handler item receives the value of the column named after the
                        // property, even for list properties whose name part came from the alias.
                        XmlItem.SetItemProperty(item, propName, Conversions.ToString(rsItems[propName]));
                    }

                    // Only properties with a keyed-name order contribute to the joined name, in
                    // the order selectedProps lists them.
                    if (pi.KeyedNameOrder != null)
                    {
                        items_knProps.Add(val);
                    }
                }

                var id = rsItems.GetValue<string>("id");
                // Parts are joined with single spaces, so "A-100" and "Rev B" give "A-100 Rev B".
                var keyedName = string.Join(" ", items_knProps);

                if (item != null)
                {
                    item.SetAttribute("id", id);
                    XmlItem.SetItemProperty(item, "keyed_name", keyedName);
                    // The handler runs on the item document, and keyed_name is read back
                    // afterwards, so whatever the handler leaves in keyed_name replaces the joined
                    // name.
                    _serverEvents.Execute(itemType, "GetKeyedName", EventSpecificData.Empty, new Dictionary<XmlDocument, object>{{ itemdom, null }}, true);
                    keyedName = BaseXml.GetNodeElement(item, "keyed_name");
                }

                // Truncation also applies to a name set by a handler; a stored length of 5 turns
                // "A-100 Rev B" into "A-100".
                if (kn_for_pattern.StoredLength != null && keyedName != null && keyedName.Length > kn_maxLen)
                {
                    keyedName = keyedName.Substring(0, kn_maxLen);
                }

                if (!string.IsNullOrEmpty(keyedName))
                {
                    // can return null in the case when server event <Item/> DOM has changed
                    keyednames[id] = keyedName;
                }

                rsItems.MoveNext();
            }

            return keyednames;
        }

        private IEnumerable<string[]> GetItemsIdsToUpdate(ItemTypeInfo itemType, int pageSize)
        {
            var tableName = _database.InnDatabase.GetTableName(itemType.InstanceData);

            var iteration = 0;
            Aras.Server.Core.Abstractions.Internal.IInnovatorDataSet rs;
            do
            {
                // Pages are read in ID order with OFFSET and FETCH; iteration 2 with a page size
                // of 10000 skips 20000 rows.
                string offsetCount =  (iteration * pageSize).ToString(CultureInfo.InvariantCulture);
                // WITH(UPDLOCK) makes SQL Server take update locks on the rows it reads and hold
                // them until the enclosing transaction ends.
                string query =
                    $"SELECT [ID] FROM {tableName} WITH(UPDLOCK) ORDER BY [ID] OFFSET {offsetCount} ROWS FETCH NEXT {pageSize} ROWS ONLY";
                rs = _database.InnDatabase.ExecuteSelectCommand(query);
                // The array is sized from RowsNumber and filled in record order, each value being
                // read before MoveNext.
                var columnIds = new string[rs.RowsNumber];
                for (var i = 0; i < rs.RowsNumber; i++)
                {
                    columnIds[i] = rs.GetValue<string>("id");
                    rs.MoveNext();
                }
                
                // A page shorter than pageSize ends the loop: 25000 rows give pages of 10000,
                // 10000 and 5000, while exactly 20000 rows give a third, empty page.
                yield return columnIds;
                iteration++;
            }
            while(rs.RowsNumber == pageSize);
        }
    }
}
