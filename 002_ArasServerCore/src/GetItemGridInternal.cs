/*
 * Builds the XML and HTML that client grids, tab bars and relationship tables are drawn from. It
 * reads item-type, relationship-type, property and list metadata from caches and through direct
 * SQL. Each public method reads a request document, runs nested item gets or queries, and writes a
 * result or an error fault into the output document. PopulateRelationshipsTables drives the
 * private PopulateRelationshipsTable once per relationship type and gathers each HTML table as
 * CDATA. GetConfigurableGridMetadata assembles an XSLT stylesheet and column metadata as text and
 * calls AppendListValues for list columns. The injected services are the only shared state;
 * everything else lives in locals of one call.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Xsl;
using Aras.IOM;
using Aras.Net;
using Aras.Server.Core.Abstractions.Internal;
using Aras.VisualBasic.CompilerServices;

namespace Aras.Server.Core
{
    /// <summary>
    /// Implements IGetItemGrid by combining cache lookups, raw SQL through InnDatabase and nested
    /// item gets through IGetItem. The fields are set once in the constructor and never reassigned,
    /// so separate calls share nothing beyond these services.
    /// </summary>
    internal class GetItemGridInternal : IGetItemGrid
    {
        /// <summary>
        /// Resolves item types by id, by name or from a request element. GetItemType is used where
        /// the type must exist; where TryGetItemType is used, the result is checked for null before
        /// use.
        /// </summary>
        private readonly ICacheItemType _cacheItemType;
        /// <summary>
        /// Gives list metadata by list id; used for value labels in HTML cells and for combo lists
        /// in the grid definitions.
        /// </summary>
        private readonly ICacheList _cacheList;
        /// <summary>
        /// Passed to item-type GetProperties calls, and used directly to find one property of an
        /// item type by name.
        /// </summary>
        private readonly ICacheProperties _cacheProperties;
        /// <summary>
        /// Supplies relationship type info by id, and the list of relationship types whose source
        /// is a given item type.
        /// </summary>
        private readonly ICacheRelationshipType _cacheRelationshipType;
        /// <summary>
        /// Its InnDatabase maps logical table names to real ones, quotes names and runs the
        /// parameterised SELECT statements built in this class.
        /// </summary>
        private readonly IDatabase _database;
        /// <summary>
        /// Turns message keys into error text for faults, and is handed to the helpers that extract
        /// the request or response item.
        /// </summary>
        private readonly IErrorLookup _errorLookup;
        /// <summary>
        /// Runs nested item get requests; the response of each main query is checked for a non-zero
        /// fault before its items are read.
        /// </summary>
        private readonly IGetItem _getItem;
        /// <summary>
        /// Only used to build an Innovator object whose I18N session context converts neutral
        /// numbers and dates and gives UI date patterns.
        /// </summary>
        private readonly IServerConnection _iomConnection;
        /// <summary>
        /// Only its ArasUserId is read, to tell items locked by the current user from items locked
        /// by others.
        /// </summary>
        private readonly ILogonUserInfo _logonUserInfo;
        /// <summary>
        /// Gives the session I18N context, used for language-specific label column names and for
        /// the locale written into grid columns.
        /// </summary>
        private readonly ISessionI18nProvider _sessionI18NProvider;

        /// <summary>
        /// Stores the services without null checks; a null argument surfaces only when a method
        /// first uses that service.
        /// </summary>
        public GetItemGridInternal(ICacheItemType cacheItemType,
            ICacheList cacheList,
            ICacheProperties cacheProperties,
            ICacheRelationshipType cacheRelationshipType,
            IDatabase database,
            IErrorLookup errorLookup,
            IGetItem getItem,
            IServerConnection iomConnection,
            ILogonUserInfo logonUserInfo,
            ISessionI18nProvider sessionI18NProvider)
        {
            _cacheItemType = cacheItemType;
            _cacheList = cacheList;
            _cacheProperties = cacheProperties;
            _cacheRelationshipType = cacheRelationshipType;
            _database = database;
            _errorLookup = errorLookup;
            _getItem = getItem;
            _iomConnection = iomConnection;
            _logonUserInfo = logonUserInfo;
            _sessionI18NProvider = sessionI18NProvider;
        }

        /// <summary>
        /// Answers a table request for one relationship type of one item. It gets that item's
        /// relationships page by page, with a select list built from the request or from the
        /// visible relationship properties, and applies per-property criteria. When the
        /// relationship type names a related item type, one more get fetches all related items of
        /// the source, and each is nested under its relationship's related_id. On success outDom
        /// holds the expanded get response; on missing parameters or a failed first get it holds
        /// the fault.
        /// </summary>
        public void PopulateRelationshipsGrid(XmlDocument inDom, XmlDocument outDom)
        {
            // The request must contain a table element, since every parameter below is read from
            // its children. A missing child leaves that value empty rather than throwing.
            var requestNode = (XmlElement) inDom.SelectSingleNode("//table");
            var nde = (XmlElement) requestNode.SelectSingleNode("itemID");
            var itemId = nde == null ? string.Empty : nde.InnerText;
            nde = (XmlElement) requestNode.SelectSingleNode("type");
            var itemTypeName = nde == null ? string.Empty : nde.InnerText;
            nde = (XmlElement) requestNode.SelectSingleNode("relTypeID");
            var relTypeId = nde == null ? string.Empty : nde.InnerText;

            // Null means no explicit list was sent, and the select list is then built from
            // item-type metadata. A sent list is split on semicolons, so 'quantity;sort_order'
            // becomes two property names.
            string[] relatedPropNames = null;
            nde = (XmlElement) requestNode.SelectSingleNode("selectOnlyThisRelatedProps");
            if (nde != null)
            {
                relatedPropNames = nde.InnerText.Split(';');
            }
            string[] relshipPropNames = null;
            nde = (XmlElement) requestNode.SelectSingleNode("selectOnlyThisRelshipProps");
            if (nde != null)
            {
                relshipPropNames = nde.InnerText.Split(';');
            }
            // The hidden lists default to one empty entry, so Array.IndexOf finds no real property
            // name and nothing is hidden unless the request names properties.
            var hiddenRelatedPropNames = new[] {string.Empty};
            nde = (XmlElement) requestNode.SelectSingleNode("hiddenRelatedProps");
            if (nde != null)
            {
                hiddenRelatedPropNames = nde.InnerText.Split(';');
            }
            var hiddenRelshipPropNames = new[] {string.Empty};
            nde = (XmlElement) requestNode.SelectSingleNode("hiddenRelshipProps");
            if (nde != null)
            {
                hiddenRelshipPropNames = nde.InnerText.Split(';');
            }

            // All three identifiers are required before any cache or database call. Otherwise a
            // general server fault with the looked-up message is written and nothing is queried.
            if (string.IsNullOrEmpty(itemTypeName)
                || string.IsNullOrEmpty(itemId)
                || string.IsNullOrEmpty(relTypeId))
            {
                var msg = _errorLookup.Lookup("PopulateRelationshipsGrid_WrongParameters");
                Soap.SetErrorMessage(outDom, FaultCodes.Aras_GeneralServerFault, msg);
                return;
            }

            // The relationship type info supplies the relationship item type id and name, and the
            // table name used by the related-items query. It also gives the related item type id
            // and name, which are empty when the relationship has no related side.
            var rti = _cacheRelationshipType.GetRelTypeInfo(CriteriaForRelationshipType.Id, relTypeId);
            var relationshipId = rti.RelationshipId;
            var relationshipName = rti.Name;
            var relationshipInstancedataTableName = _database.InnDatabase.GetTableName(rti.InstanceData);
            var relatedId = rti.RelatedId;
            var relatedItemTypeName = rti.RelatedItemTypeName;

            // Minus one is written into the pagesize and page attributes when the request sends no
            // paging. A number too large for an int is clamped to int.MaxValue instead of failing
            // the request.
            var pageSize = -1L;
            var pageNum = -1L;
            nde = (XmlElement) requestNode.SelectSingleNode("pagesize");
            if (nde != null)
            {
                try
                {
                    pageSize = Conversions.ToInteger(nde.InnerText);
                }
                catch (OverflowException)
                {
                    pageSize = int.MaxValue;
                }
            }
            nde = (XmlElement) requestNode.SelectSingleNode("page");
            if (nde != null)
            {
                try
                {
                    pageNum = Conversions.ToInteger(nde.InnerText);
                }
                catch (OverflowException)
                {
                    pageNum = int.MaxValue;
                }
            }

            // The four fixed columns carry the relationship id, lock state and both ends. Each
            // extra property appends 'name,', and inside this branch the last comma is cut, giving
            // for example 'id, locked_by_id, related_id, source_id,quantity'.
            var selectStr = "id, locked_by_id, related_id, source_id,";
            if (!string.IsNullOrEmpty(relationshipId))
            {
                if (relshipPropNames != null && relshipPropNames.Length > 0)
                {
                    foreach (var selectOnlyThisRelshipProp in relshipPropNames)
                    {
                        var s = selectOnlyThisRelshipProp;
                        selectStr += s;
                        selectStr += ",";
                    }
                }
                else
                {
                    // Without an explicit list, every property of the relationship item type is
                    // selected except those flagged IsHidden2 and those named in
                    // hiddenRelshipProps.
                    var relshipItemType = _cacheItemType.GetItemType(CriteriaType.Id, relationshipId);
                    foreach (var propInfo in relshipItemType.GetProperties(_cacheProperties))
                    {
                        var s = propInfo.Name;
                        if (!propInfo.IsHidden2 && Array.IndexOf(hiddenRelshipPropNames, s) == -1)
                        {
                            selectStr += s;
                            selectStr += ",";
                        }
                    }
                }
                selectStr = selectStr.Substring(0, selectStr.Length - 1);
            }
            var relshipQueryDom = BaseXml.CreateNewXMLDocument();
            var srcItemQueryDom = BaseXml.CreateNewXMLDocument();
            var relatedItemsQueryDom = BaseXml.CreateNewXMLDocument();

            // A nested source_id Item restricts the get, so only relationships whose source is the
            // requested item come back. related_expand='0' keeps related_id as a plain id, so the
            // related items can be fetched in one batch below.
            XmlHelper.LoadXml(relshipQueryDom, $@"<Item type='{relationshipName}' action='get' related_expand='0' pagesize='{pageSize.ToString(CultureInfo.InvariantCulture)}' page='{pageNum.ToString(CultureInfo.InvariantCulture)}' select='{BaseXml.Escape4XML(selectStr)}'>  <source_id>    <Item type='{BaseXml.Escape4XML(itemTypeName)}' id='{BaseXml.Escape4XML(itemId)}' action='get' select='id' />  </source_id></Item>");
            // The response document starts as a placeholder root and is filled by GetItem.
            XmlHelper.LoadXml(srcItemQueryDom, "<Empty />");

            var relshipQueryItemNode = (XmlElement) relshipQueryDom.SelectSingleNode("/Item");
            XmlElement relatedIdItemNode = null;
            XmlElement currentRelTypeNode = null;
            // A related_id/Item element is added only when a related item type exists, so criteria
            // for the related side have a node to be written into.
            if (!string.IsNullOrEmpty(relatedId))
            {
                currentRelTypeNode = (XmlElement) relshipQueryItemNode.AppendChild(relshipQueryDom.CreateElement("related_id"));
                relatedIdItemNode = (XmlElement) currentRelTypeNode.AppendChild(relshipQueryDom.CreateElement("Item"));
            }
            // Each criteria child is named as a property path followed by two more characters, the
            // last being D or R. For 'cost_D' the value is set on the relationship Item as
            // property cost; for 'name_R' it goes on the related Item as property name. A suffix
            // other than D or R keeps the target chosen by the previous criterion.
            var xpathNodes = requestNode.SelectNodes("criteria/*");
            var addCriteriaToDocNode = true;
            foreach (XmlElement xpathNd in xpathNodes)
            {
                var propXPath = xpathNd.LocalName;
                string reference = propXPath.Substring(propXPath.Length - 1);
                propXPath = propXPath.Substring(0, propXPath.Length - 2);
                if (string.Equals(reference, "D", StringComparison.Ordinal))
                {
                    currentRelTypeNode = relshipQueryItemNode;
                }
                else if (string.Equals(reference, "R", StringComparison.Ordinal))
                {
                    currentRelTypeNode = relatedIdItemNode;
                    // Any related-side criterion keeps the related_id block in the query. Without
                    // one, the empty block is removed below so it does not restrict the result.
                    addCriteriaToDocNode = false;
                }
                // The criterion text becomes the property value. An optional condition attribute
                // is copied onto the property element just created.
                XmlItem.SetItemProperty(currentRelTypeNode, propXPath, xpathNd.InnerText);
                var propCondition = xpathNd.GetAttribute("condition");
                if (!string.IsNullOrEmpty(propCondition))
                {
                    ((XmlElement) currentRelTypeNode.SelectSingleNode(propXPath)).SetAttribute("condition", propCondition);
                }
            }
            // Removes the whole related_id element, not only its Item, so the relationship query
            // carries no related-side part.
            if (addCriteriaToDocNode && relatedIdItemNode != null)
            {
                relshipQueryItemNode.RemoveChild(relatedIdItemNode.ParentNode);
            }
            // A non-zero fault from the relationship get is passed through unchanged. It ends the
            // call before any related items are fetched.
            _getItem.GetItem(relshipQueryDom, srcItemQueryDom);
            if (Soap.HasNonZeroFault(srcItemQueryDom))
            {
                BaseXml.CopyXmlDocument(outDom, srcItemQueryDom);
                return;
            }
            // Selects the relationship Items under Envelope/Body/Result, accepting the SOAP
            // envelope namespace or no namespace, and only those of this relationship type.
            var relshipItemsListNodeList = srcItemQueryDom.SelectNodes("/*[local-name()='Envelope' and (namespace-uri()='http://schemas.xmlsoap.org/soap/envelope/' or namespace-uri()='')]/*[local-name()='Body' and (namespace-uri()='http://schemas.xmlsoap.org/soap/envelope/' or namespace-uri()='')]/Result/Item[@type='" + relationshipName + "']");

            // The related-items pass runs only when there is a related item type and at least one
            // relationship came back, so an empty page costs no extra get.
            if (!string.IsNullOrEmpty(relatedId) && relshipItemsListNodeList.Count > 0)
            {
                // The same select-list rule as above applies, now built from the related item
                // type's properties and the related-side lists.
                selectStr = "id,related_id,locked_by_id,source_id,";
                if (relatedPropNames != null && relatedPropNames.Length > 0)
                {
                    foreach (var selectOnlyThisRelatedProp in relatedPropNames)
                    {
                        var currentProp = selectOnlyThisRelatedProp;
                        selectStr += currentProp;
                        selectStr += ",";
                    }
                }
                else
                {
                    var relatedItemType = _cacheItemType.GetItemType(CriteriaType.Id, relatedId);
                    foreach (var propInfo in relatedItemType.GetProperties(_cacheProperties))
                    {
                        var s = propInfo.Name;
                        if (!propInfo.IsHidden2 && Array.IndexOf(hiddenRelatedPropNames, s) == -1)
                        {
                            selectStr += s;
                            selectStr += ",";
                        }
                    }
                }
                selectStr = selectStr.Substring(0, selectStr.Length - 1);
                // One get returns every related item reachable from the source through this
                // relationship table, via the source_id and relationship_type attributes. Each
                // relationship is then matched in memory instead of needing its own get. The query
                // document is reused by reloading it.
                XmlHelper.LoadXml(relshipQueryDom, $@"<Item type='{relatedItemTypeName}' action='get' source_id='{BaseXml.Escape4XML(itemId)}' relationship_type='{relationshipInstancedataTableName}' select='{BaseXml.Escape4XML(selectStr)}'  />");
                if (!string.IsNullOrEmpty(selectStr))
                {
                    relshipQueryDom.DocumentElement.SetAttribute("select", selectStr);
                }
                XmlHelper.LoadXml(relatedItemsQueryDom, "<Empty />");
                // Each relationship below is expanded only when an item with its related id is
                // found in this response; otherwise its related_id keeps the plain id.
                _getItem.GetItem(relshipQueryDom, relatedItemsQueryDom);
                foreach (XmlElement nd in relshipItemsListNodeList)
                {
                    // For a relationship whose related_id is 'ABC', the related Item with id 'ABC'
                    // is looked up. The id text is cleared and that Item is imported, because a
                    // node from another XmlDocument cannot be appended without ImportNode.
                    var relatedIdNodeElement = BaseXml.GetNodeElement(nd, "related_id");
                    if (!string.IsNullOrEmpty(relatedIdNodeElement))
                    {
                        nde = (XmlElement) nd.SelectSingleNode("related_id");
                        if (nde != null)
                        {
                            var relatedNode = (XmlElement) relatedItemsQueryDom.SelectSingleNode("//Result/Item[@type='" + relatedItemTypeName + "' and @id='" + relatedIdNodeElement + "']");
                            if (relatedNode != null)
                            {
                                XmlItem.SetItemProperty(nd, "related_id", string.Empty);
                                nde.AppendChild(nde.OwnerDocument.ImportNode(relatedNode, true));
                            }
                        }
                    }
                }
            }
            // outDom is replaced by the text of the response, including the related items nested
            // above.
            XmlHelper.LoadXml(outDom, srcItemQueryDom.OuterXml);
        }

        /// <summary>
        /// For the item type named in the request, renders one HTML table per relationship type of
        /// that item type. Each table comes from a PopulateRelationshipsTable call with the request
        /// plus that type's relTypeID, and its HTML is appended as a CDATA section under a tables
        /// element. The first fault from any table replaces the whole output and stops the loop.
        /// </summary>
        public void PopulateRelationshipsTables(XmlDocument inDom, XmlDocument outDom)
        {
            if (inDom == null)
            {
                throw new ArgumentNullException(nameof(inDom));
            }
            if (outDom == null)
            {
                throw new ArgumentNullException(nameof(outDom));
            }
            // The output is wrapped in SOAP borders first. border is then moved to the new tables
            // element, so every CDATA section lands inside it.
            var border = Soap.MakeBordersImplementation(outDom);
            border = (XmlElement) border.AppendChild(outDom.CreateElement("tables"));

            var workDom2 = BaseXml.CreateNewXMLDocument();
            var docToAdd = BaseXml.CreateNewXMLDocument();
            // The request is kept as text so each pass reloads a clean copy. Appending relTypeID
            // to one shared document would leave the earlier relTypeID elements in place for later
            // passes.
            var workform = inDom.OuterXml;
            var requestNode = inDom.SelectSingleNode("//table");
            // docToAdd is reused for every relationship type and carries the borders and tables
            // layout that PopulateRelationshipsTable writes into.
            Soap.MakeBordersImplementation(docToAdd).AppendChild(docToAdd.CreateElement("tables"));
            var itemTypeName = requestNode.SelectSingleNode("type").InnerText;
            // The type child is required; the item type is looked up by name to get the id whose
            // relationship types are listed.
            var itemTypeInfo = _cacheItemType.GetItemType(CriteriaType.Name, itemTypeName);
            var types = _cacheRelationshipType.GetRelTypesList(itemTypeInfo.Id, false);
            if (types != null)
            {
                for (var i = 0; i < types.Count; i++)
                {
                    var rti = types[i];
                    XmlHelper.LoadXml(workDom2, workform);
                    requestNode = workDom2.SelectSingleNode("//table");
                    requestNode.AppendChild(workDom2.CreateElement("relTypeID")).InnerText = rti.Id;
                    PopulateRelationshipsTable(workDom2, docToAdd);
                    if (Soap.HasAnyFault(docToAdd))
                    {
                        BaseXml.CopyXmlDocument(outDom, docToAdd);
                        return;
                    }
                    // PopulateRelationshipsTable appends its HTML as several CDATA nodes. The
                    // Result element's InnerText joins them back into one string, which becomes a
                    // single CDATA section in the output.
                    requestNode = docToAdd.SelectSingleNode("//Result");
                    border.AppendChild(outDom.CreateCDataSection(requestNode.InnerText));
                }
            }
        }

        /// <summary>
        /// Renders one relationship type of one item as an HTML table. The header row comes from a
        /// SQL query over the property table, and one row per relationship comes from a paged item
        /// get. Related items are loaded in one extra get and attached to their relationships. Each
        /// cell is formatted by the column's data type, HTML-encoded where needed, and written as
        /// CDATA sections into the borders of outDom.
        /// </summary>
        private void PopulateRelationshipsTable(XmlNode inDom, XmlDocument outDom)
        {
            var requestNode = inDom.SelectSingleNode("//table");
            // Missing children give empty strings, which the check below turns into a fault.
            var itemId = BaseXml.GetNodeElement(requestNode, "itemID");
            var itemTypeName = BaseXml.GetNodeElement(requestNode, "type");
            var relTypeId = BaseXml.GetNodeElement(requestNode, "relTypeID");

            if (string.IsNullOrEmpty(itemTypeName)
                || string.IsNullOrEmpty(itemId)
                || string.IsNullOrEmpty(relTypeId))
            {
                var msg = _errorLookup.Lookup("PopulateRelationshipsTables_WrongParameters");
                Soap.SetErrorMessage(outDom, FaultCodes.Aras_GeneralServerFault, msg);
                return;
            }

            var rti = _cacheRelationshipType.GetRelTypeInfo(CriteriaForRelationshipType.Id, relTypeId);
            var relationshipId = rti.RelationshipId;
            var relationshipName = rti.Name;
            var relationshipInstancedataTableName = _database.InnDatabase.GetTableName(rti.InstanceData);
            var relatedId = rti.RelatedId;
            var relatedItemTypeName = rti.RelatedItemTypeName;
            // GridView decides how relationship and related columns are ordered; an empty value is
            // treated as 'left'.
            var gridView = rti.GridView;

            var isRelatedItemDefined = relatedId.Length > 0;
            if (string.IsNullOrEmpty(gridView))
            {
                gridView = "left";
            }

            var table = Soap.MakeBordersImplementation(outDom);
            table.AppendChild(outDom.CreateCDataSection("<table border='1' cellspacing='0' fwidth='800px'>"));
            // Matches CRLF, LFCR, LF and CR, trying the two-character pairs first. A CRLF pair
            // therefore turns into one two-character backslash-n marker, not two.
            var regex = new Regex(@"\r\n|\n\r|\n|\r", RegexOptions.IgnoreCase | RegexOptions.ECMAScript);
            string priorityStr;
            // The number is the sort key of relationship-side rows, while related-side rows always
            // get 2. With 'intermix' both sides share 2 and interleave by sort order and name.
            // With 'left' relationship rows get 3 and follow all related rows; any other value
            // gives 1, so relationship rows come first.
            if (string.Equals(gridView, "intermix", StringComparison.Ordinal))
            {
                priorityStr = "2";
            }
            else if (string.Equals(gridView, "left", StringComparison.Ordinal))
            {
                priorityStr = "3";
            }
            else
            {
                priorityStr = "1";
            }

            // Counts rendered columns. It is bumped to 1 when the lock icon column exists, so
            // propMap keys start after it and match each cell's position in a data row.
            var columnIndex = 0;

            var inn = _database.InnDatabase;
            var buf = new StringBuilder();
            var sessionContext = _sessionI18NProvider.GetSessionI18nContext();
            // Builds IsNull(language label column, default label column), so a missing translation
            // falls back to the default label. The query wraps this again, so a property with no
            // label at all shows its name.
            var labelColumn = string.Format(CultureInfo.InvariantCulture, "IsNull({0}, {1})", inn.QuoteName(I18NHelper.GetRealColumnNm("label", sessionContext)), inn.QuoteName(I18NHelper.GetDefaultColumnNm("label", sessionContext)));
            // Constant values are passed as parameters rather than literals; @relship_it_id
            // selects properties of the relationship item type.
            var id_list = new InnovatorDBCommandParameterCollection();
            id_list.Add("@relship_it_id", InnovatorDataType.item_, relationshipId);
            id_list.Add("@str_zero", InnovatorDataType.string_, "0");
            id_list.Add("@str_one", InnovatorDataType.string_, "1");
            id_list.Add("@str_120", InnovatorDataType.string_, "120");
            id_list.Add("@int_1000000", InnovatorDataType.integer_, 1000000);
            id_list.Add("@str_whitespace", InnovatorDataType.string_, " ");
            id_list.Add("@priority", InnovatorDataType.integer_, priorityStr);
            string query;
            // With a related item type, the query unions relationship properties (is_related 0,
            // priority from the grid view) and related item properties (is_related 1, priority 2).
            // Rows whose is_hidden2 is set are dropped. Ordering is by priority, then sort order
            // with nulls mapped to 1000000 so unordered properties come last, then name.
            if (isRelatedItemDefined)
            {
                ++columnIndex;
                id_list.Add("@related_it_id", InnovatorDataType.item_, relatedId);
                id_list.Add("@int_two", InnovatorDataType.integer_, 2);
                query = " SELECT * FROM ("
                        + "   SELECT name, id, " + inn.sqlNull() + "(" + labelColumn + ",name) label, "
                        + "    @str_zero is_related, " + inn.sqlNull() + "(column_width,@str_120) column_width, "
                        + "    " + inn.sqlNull() + "(data_type,@str_whitespace) d_type, " + inn.sqlNull() + "(data_source,@str_whitespace) d_source, is_hidden2, "
                        + "    " + inn.sqlNull() + "(sort_order,@int_1000000) s_order, @priority priority, "
                        + "    pattern"
                        + "   FROM " + inn.GetTableName("PROPERTY")
                        + "   WHERE source_id=@relship_it_id"
                        + "   UNION"
                        + "   SELECT name, id, " + inn.sqlNull() + "(" + labelColumn + ",name) label, "
                        + "    @str_one is_related, " + inn.sqlNull() + "(column_width,@str_120) column_width, "
                        + "    " + inn.sqlNull() + "(data_type,@str_whitespace) d_type, " + inn.sqlNull() + "(data_source,@str_whitespace) d_source, is_hidden2, "
                        + "    " + inn.sqlNull() + "(sort_order,@int_1000000) s_order, @int_two priority, "
                        + "    pattern"
                        + "   FROM " + inn.GetTableName("PROPERTY")
                        + "   WHERE source_id=@related_it_id"
                        + ") tmp"
                        + " WHERE " + inn.sqlNull() + "(is_hidden2,@str_zero)=@str_zero"
                        + " ORDER BY priority, s_order, name";
            }
            else
            {
                // Without a related item type only relationship properties are listed, ordered by
                // sort order and then name.
                query = " SELECT * FROM ("
                        + "   SELECT name, id, " + inn.sqlNull() + "(" + labelColumn + ",name) label, "
                        + "    @str_zero is_related, " + inn.sqlNull() + "(column_width,@str_120) column_width, "
                        + "    " + inn.sqlNull() + "(data_type,@str_whitespace) d_type, " + inn.sqlNull() + "(data_source,@str_whitespace) d_source, is_hidden2, "
                        + "    " + inn.sqlNull() + "(sort_order,@int_1000000) s_order, pattern "
                        + "   from " + inn.GetTableName("Property")
                        + "   WHERE source_id=@relship_it_id) tmp"
                        + " WHERE " + inn.sqlNull() + "(is_hidden2,@str_zero)=@str_zero"
                        + " ORDER BY s_order, name";
            }

            var dataset = inn.ExecuteSelectCommand(query, id_list);
            buf.Remove(0, buf.Length);
            // An empty header cell sits over the lock icon column.
            if (isRelatedItemDefined)
            {
                buf.Append("<tr><th>&nbsp;</th>");
            }
            else
            {
                buf.Append("<tr>");
            }
            // Maps column index to a fixed-position string array: name, id, side (R or D), data
            // type, data source, source item type name, source table name, pattern. The row loop
            // reads entries 0, 2, 3, 4, 6 and 7 by position, so this order must be kept.
            var propMap = new Hashtable();
            // The dataset is read forward with Eof and MoveNext. Each row adds one header cell and
            // one propMap entry.
            while (!dataset.Eof)
            {
                var propName = dataset.GetValue<string>("name");
                var propId = dataset.GetValue<string>("id");
                var propDataType = (dataset.GetValue<string>("d_type") ?? string.Empty).Trim();
                var propDataSource = (dataset.GetValue<string>("d_source") ?? string.Empty).Trim();
                var propDataSourceItemTypeContentLocName = string.Empty;
                var propDataSourceTableName = string.Empty;
                var label = dataset.GetValue<string>("label");
                var columnWidth = dataset["column_width", null]?.ToString();
                var propPattern = dataset.GetValue<string>("pattern") ?? string.Empty;
                // R marks a related item property and D a relationship property; the row loop uses
                // this flag to choose which element the value is read from.
                var propSrc = string.Equals(dataset["is_related", null]?.ToString(), "1", StringComparison.Ordinal) ? "R" : "D";
                // For an item-typed property with a data source, the referenced item type's name
                // and table are stored. A non-empty table name later enables keyed-name display in
                // cells.
                if (string.Equals(propDataType, "item", StringComparison.Ordinal)
                    && !string.IsNullOrEmpty(propDataSource))
                {
                    var ItemType = _cacheItemType.GetItemType(CriteriaType.Id, propDataSource);
                    propDataSourceItemTypeContentLocName = ItemType.Name;
                    propDataSourceTableName = _database.InnDatabase.GetTableName(ItemType.InstanceData);
                }
                propMap.Add(columnIndex, new[] {propName, propId, propSrc, propDataType, propDataSource, propDataSourceItemTypeContentLocName, propDataSourceTableName, propPattern});

                // Width and label are HTML-encoded because they are placed into the header markup
                // as text.
                buf.Append($"<th width='{System.Net.WebUtility.HtmlEncode(columnWidth)}'>");
                buf.Append(System.Net.WebUtility.HtmlEncode(label));
                buf.Append("</th>");
                ++columnIndex;
                dataset.MoveNext();
            }
            buf.Append("</tr>");
            table.AppendChild(outDom.CreateCDataSection(buf.ToString()));
            buf.Remove(0, buf.Length);

            // The paging values are read again from the request; an out-of-range number becomes
            // int.MaxValue, as in PopulateRelationshipsGrid.
            long pageSize;
            try
            {
                pageSize = Conversions.ToInteger(BaseXml.GetNodeElement(requestNode, "pagesize"));
            }
            catch (OverflowException)
            {
                pageSize = int.MaxValue;
            }

            long pageNum;
            try
            {
                pageNum = Conversions.ToInteger(BaseXml.GetNodeElement(requestNode, "page"));
            }
            catch (OverflowException)
            {
                pageNum = int.MaxValue;
            }
            var queryDom = BaseXml.CreateNewXMLDocument();
            var dataDom = BaseXml.CreateNewXMLDocument();
            var relatedItemsDom = BaseXml.CreateNewXMLDocument();
            // Gets the source item with relas_only='1' and a Relationships block of this
            // relationship type, paged. related_expand='0' returns related ids plain; they are
            // expanded below.
            XmlHelper.LoadXml(queryDom, $@"<Item type='{BaseXml.Escape4XML(itemTypeName)}' id='{BaseXml.Escape4XML(itemId)}' action='get' relas_only='1'> <Relationships>  <Item type='{relationshipName}' related_expand='0'         pagesize='{pageSize.ToString(CultureInfo.InvariantCulture)}' page='{pageNum.ToString(CultureInfo.InvariantCulture)}' /> </Relationships></Item>");
            XmlHelper.LoadXml(dataDom, "<Empty />");
            _getItem.GetItem(queryDom, dataDom);
            // A non-zero fault from the get becomes the output for this table and ends it.
            if (Soap.HasNonZeroFault(dataDom))
            {
                BaseXml.CopyXmlDocument(outDom, dataDom);
                return;
            }
            var relationshipsListNodeList = dataDom.SelectNodes("/*[local-name()='Envelope' and (namespace-uri()='http://schemas.xmlsoap.org/soap/envelope/' or namespace-uri()='')]/*[local-name()='Body' and (namespace-uri()='http://schemas.xmlsoap.org/soap/envelope/' or namespace-uri()='')]/Result/Item[@type='" + relationshipName + "']");
            // The session I18N context converts neutral float, decimal and date values into the
            // user's format in the cells below.
            var impl = new Innovator(_iomConnection).getI18NSessionContext();

            // preload related items
            if (isRelatedItemDefined && relationshipsListNodeList.Count > 0)
            {
                // Uses the same batching as PopulateRelationshipsGrid: one get by source_id and
                // relationship table returns all related items. Each relationship with a matching
                // related id receives the imported Item under related_id, which the row loop reads
                // as related_id/Item.
                XmlHelper.LoadXml(queryDom, $@"<Item type='{relatedItemTypeName}' action='get' source_id='{BaseXml.Escape4XML(itemId)}' relationship_type='{relationshipInstancedataTableName}' />");
                XmlHelper.LoadXml(relatedItemsDom, "<Empty />");
                _getItem.GetItem(queryDom, relatedItemsDom);
                foreach (XmlElement relationshipElement in relationshipsListNodeList)
                {
                    var relatedIdNodeElement = BaseXml.GetNodeElement(relationshipElement, "related_id");
                    if (!string.IsNullOrEmpty(relatedIdNodeElement))
                    {
                        var relatedNode = (XmlElement) relatedItemsDom.SelectSingleNode(
                            "//Result/Item[@type='" + relatedItemTypeName + "' and @id='" + relatedIdNodeElement + "']");
                        if (relatedNode != null)
                        {
                            XmlItem.SetItemProperty(relationshipElement, "related_id", string.Empty);
                            relationshipElement.SelectSingleNode("related_id").AppendChild(relationshipElement.OwnerDocument.ImportNode(relatedNode, true));
                        }
                    }
                }
            }

            // Each relationship becomes one table row. columnNum walks the same indexes as
            // propMap, so every cell lines up with its header.
            foreach (XmlElement relationshipElement in relationshipsListNodeList)
            {
                var columnNum = 0;
                var relatedItemElement = (XmlElement)relationshipElement.SelectSingleNode("related_id/Item");
                // The first cell shows lock state. A relationship with no expanded related item
                // gets the NullRelated image, a related item locked by the current user gets
                // LockedByMe, one locked by another user gets LockedByOthers, and an unlocked one
                // gets an empty cell.
                if (isRelatedItemDefined)
                {
                    string imageSource;
                    if (relatedItemElement == null)
                    {
                        imageSource = "../images/NullRelated.svg";
                    }
                    else
                    {
                        imageSource = BaseXml.GetNodeElement(relatedItemElement, "locked_by_id");
                        if (string.IsNullOrEmpty(imageSource))
                        {
                            imageSource = string.Empty;
                        }
                        else if (Operators.CompareString(imageSource, _logonUserInfo.ArasUserId, false) == 0)
                        {
                            imageSource = "../images/LockedByMe.svg";
                        }
                        else
                        {
                            imageSource = "../images/LockedByOthers.svg";
                        }
                    }
                    buf.Append("<tr>");
                    buf.Append("\r\n");
                    buf.Append("<td>");
                    if (string.IsNullOrEmpty(imageSource))
                    {
                        buf.Append("&nbsp;");
                    }
                    else
                    {
                        buf.Append("<img src='");
                        buf.Append(imageSource.Replace("'", "&quot;"));
                        buf.Append("' />");
                    }
                    buf.Append("</td>");
                    buf.Append("\r\n");
                    // The icon cell used index 0, so property cells start at 1, matching the
                    // propMap keys.
                    columnNum = columnNum + 1;
                }
                // With no property columns, only the icon cell, if any, is written for the row.
                if (propMap.Count > 0)
                {
                    // The parameter collection is reused for the keyed-name lookup. It is cleared
                    // to a single @id parameter, whose value is set for each cell before any query
                    // uses it.
                    id_list.Clear();
                    id_list.Add("@id", InnovatorDataType.item_, string.Empty);
                    // After the header loop columnIndex is one past the last propMap key, so this
                    // loop runs through every property column.
                    for (; columnNum <= columnIndex - 1; columnNum++)
                    {
                        var arr = (string[]) propMap[columnNum];
                        var propName = arr[0];
                        var propDataType = DataTypesConverter.StringToInnDataTypes(arr[3]);
                        var propDataSource = arr[4];
                        var propDataSourceTableName = arr[6];
                        var propPattern = arr[7];
                        // Related-side values come from the expanded related item. When it is
                        // missing, the value is empty and the cell shows a non-breaking space.
                        var contextNode = string.Equals(arr[2], "R", StringComparison.Ordinal) ? relatedItemElement : relationshipElement;
                        var propValue = contextNode == null ? string.Empty : BaseXml.GetNodeElement(contextNode, propName);
                        var innerHtmlText = propValue;
                        id_list[0].Value = propValue;
                        // For a referenced item, the cell shows the property element's keyed_name
                        // attribute when present, else the raw id. This happens only when the
                        // referenced item type's table name was found.
                        if (propDataType == InnovatorDataType.item_ && !string.IsNullOrEmpty(propValue))
                        {
                            var valueNode = (XmlElement) contextNode.SelectSingleNode(propName);
                            if (!string.IsNullOrEmpty(propDataSourceTableName))
                            {
                                if (valueNode != null)
                                {
                                    innerHtmlText = valueNode.GetAttribute("keyed_name");
                                }
                                if (string.IsNullOrEmpty(innerHtmlText))
                                {
                                    innerHtmlText = propValue;
                                }
                                // When the rows are items of the type named Property, some
                                // item-typed cells get a label from the database. This applies
                                // when the row's data_type is list, color list, filter list,
                                // sequence or foreign; the keyed_name column of the LIST, SEQUENCE
                                // or PROPERTY table is read by id. A null keyed_name keeps the id.
                                if (string.Equals(relationshipName, "Property", StringComparison.Ordinal))
                                {
                                    var ownerDataType = DataTypesConverter.StringToInnDataTypes(BaseXml.GetNodeElement(relationshipElement, "data_type"));
                                    if (ownerDataType == InnovatorDataType.list_
                                        || ownerDataType == InnovatorDataType.color_list_
                                        || ownerDataType == InnovatorDataType.filter_list_
                                        || ownerDataType == InnovatorDataType.sequence_
                                        || ownerDataType == InnovatorDataType.foreign_)
                                    {
                                        var keyedNameTable = _database.InnDatabase.GetTableName("LIST");
                                        if (ownerDataType == InnovatorDataType.sequence_)
                                        {
                                            keyedNameTable = _database.InnDatabase.GetTableName("SEQUENCE");
                                        }
                                        else if (ownerDataType == InnovatorDataType.foreign_)
                                        {
                                            keyedNameTable = _database.InnDatabase.GetTableName("PROPERTY");
                                        }
                                        query = " SELECT keyed_name FROM " + keyedNameTable + " WHERE id=@id";
                                        var keyedNameDataset = inn.ExecuteSelectCommand(query, id_list);
                                        if (!keyedNameDataset.Eof)
                                        {
                                            innerHtmlText = keyedNameDataset.GetValue<string>(0) ?? propValue;
                                        }
                                    }
                                }
                            }
                        }
                        else if (propDataType == InnovatorDataType.list_)
                        {
                            // Scans every list value for an exact match with the stored value and
                            // shows its label. The loop does not stop early, so with duplicate
                            // values the last match wins; an unmatched value is shown as stored.
                            var list = _cacheList.GetList(propDataSource, CriteriaType.Id);
                            ListInfo.value value = null;
                            for (var valueIndex = 0; valueIndex < list.ValueArr.Length; valueIndex++)
                            {
                                if (Operators.CompareString(list.ValueArr[valueIndex].Value, propValue, false) == 0)
                                {
                                    value = list.ValueArr[valueIndex];
                                }
                            }
                            if (value != null)
                            {
                                innerHtmlText = value.Label;
                            }
                        }
                        else if (propDataType == InnovatorDataType.boolean_)
                        {
                            // Only '1' counts as checked; empty or any other text gives an
                            // unchecked box. This markup is excluded from the encoding below.
                            if (string.Equals(propValue, "1", StringComparison.Ordinal))
                            {
                                innerHtmlText = "<input type='checkbox' disabled checked />";
                            }
                            else
                            {
                                innerHtmlText = "<input type='checkbox' disabled />";
                            }
                        }
                        else if (propDataType == InnovatorDataType.float_
                                 || propDataType == InnovatorDataType.decimal_)
                        {
                            // Numbers are converted from neutral form to the session format; empty
                            // values stay empty.
                            if (!string.IsNullOrEmpty(propValue))
                            {
                                innerHtmlText = impl.ConvertFromNeutral(propValue, DataTypesConverter.InnDataTypesToString(propDataType), null);
                            }
                        }
                        else if (propDataType == InnovatorDataType.image_)
                        {
                            // The value becomes the image source, encoded for the attribute. The
                            // whole tag is excluded from the later encoding so it stays markup.
                            if (!string.IsNullOrEmpty(innerHtmlText))
                            {
                                innerHtmlText = "<img src='" + System.Net.WebUtility.HtmlEncode(innerHtmlText) + "' />";
                            }
                        }
                        else if (propDataType == InnovatorDataType.date_
                                 && !string.IsNullOrEmpty(propValue))
                        {
                            // Dates use the UI pattern derived from the property's pattern; empty
                            // dates skip conversion.
                            innerHtmlText = impl.ConvertFromNeutral(propValue, "date", impl.GetUIDatePattern(propPattern));
                        }
                        if (propValue == null)
                        {
                            propValue = string.Empty;
                        }
                        if (innerHtmlText == null)
                        {
                            innerHtmlText = string.Empty;
                        }
                        // Every other cell text, including list labels, keyed names and converted
                        // numbers, is HTML-encoded here.
                        if (propDataType != InnovatorDataType.boolean_ && propDataType != InnovatorDataType.image_)
                        {
                            innerHtmlText = System.Net.WebUtility.HtmlEncode(innerHtmlText);
                        }
                        // Line breaks become a literal backslash-n, so a cell stays on one line of
                        // markup.
                        propValue = regex.Replace(propValue, "\\n");
                        innerHtmlText = regex.Replace(innerHtmlText, "\\n");
                        // An empty cell gets a non-breaking space. This happens after encoding, so
                        // the entity stays markup.
                        if (string.IsNullOrEmpty(innerHtmlText))
                        {
                            innerHtmlText = "&nbsp;";
                        }
                        buf.Append("<td>");
                        buf.Append(innerHtmlText);
                        buf.Append("</td>");
                    }
                }
                buf.Append("</tr>");
                // Each row is flushed as its own CDATA section, and the buffer is cleared for the
                // next row.
                table.AppendChild(outDom.CreateCDataSection(buf.ToString()));
                buf.Remove(0, buf.Length);
            }
            // The table is closed even when no relationships came back, leaving a header-only
            // table.
            table.AppendChild(outDom.CreateCDataSection("</table><br />"));
        }


        /// <summary>
        /// Builds an editable three-column grid (property label, value, sort order) for the
        /// properties tied to the requested classification of an item type. A row is added for each
        /// property whose class-structure item passes LtOrEq against the requested one. List-typed
        /// properties also get a list element and a listsInfo entry linking the row to that list
        /// number. The finished table is moved into the SOAP borders of outDom.
        /// </summary>
        public void GenerateParametersGrid(XmlDocument inDom, XmlDocument outDom)
        {
            var queryNode = Soap.GetNotNullRequestItem(inDom, _errorLookup);
            var itemTypeInfo = _cacheItemType.GetItemType(queryNode);
            XmlHelper.LoadXml(outDom, "<table delim='|' editable='true' font='Arial-8'" +
                                      "        draw_grid='true' enableHtml='false'" +
                                      "        enterAsTab='false'  bgInvert='false'" +
                                      "        onStart='onGridLoad' onEditCell='onParamsGridCellEdit' onXMLLoaded='onXmlLoaded'" +
                                      "        onKeyPressed='onGridKeyPressed'>" +
                                      "<thead>" +
                                      "	<th align='center'>Property</th>" +
                                      "	<th align='center'>Value</th>" +
                                      "	<th align='center'>Sort order</th>" +
                                      "</thead>" +
                                      "<columns>" +
                                      "	<column width='20%' edit='NOEDIT' align='left' order='0'/>" +
                                      "	<column width='70%' edit='FIELD' align='left' order='1'/>" +
                                      "	<column width='10%' edit='NOEDIT' align='left' order='2'/>" +
                                      "</columns>" +
                                      "<listsInfo></listsInfo>" +
                                      "</table>");
            // The classification path is read from the request item and resolved in the item
            // type's class structure.
            var criteria_class_path = BaseXml.GetNodeElement(queryNode, "classification");

            var criteria_csi = itemTypeInfo.ClassStructure.Item(criteria_class_path);
            // An unknown classification, or one without a parent structure item, ends the call and
            // leaves the bare table template in outDom, without borders or rows.
            if (criteria_csi?.ParentStructureItem == null)
            {
                return;
            }

            // The row, its three cells and the list nodes are templates reused for every property.
            // They are changed in place and cloned into the table, so each appended copy keeps
            // that property's values.
            var table = outDom.SelectSingleNode("/table");
            var headerRowNode = outDom.CreateElement("tr");
            var labelTableDataNode = outDom.CreateElement("td");
            labelTableDataNode.SetAttribute("align", "left");
            var rendererTableDataNode = outDom.CreateElement("td");
            var orderenTableDataNode = outDom.CreateElement("td");
            orderenTableDataNode.SetAttribute("align", "left");

            headerRowNode.AppendChild(labelTableDataNode);
            headerRowNode.AppendChild(rendererTableDataNode);
            headerRowNode.AppendChild(orderenTableDataNode);

            var listNode = outDom.CreateElement("list");
            var listItemNode = outDom.CreateElement("listitem");

            var listsInfoNode = table.SelectSingleNode("listsInfo");
            var listInfoNode = outDom.CreateElement("list");

            var numListNode = 0;
            var listsProperty = new Hashtable();
            // Skips properties without a class path item, those whose class item has no parent,
            // and those that fail LtOrEq against the requested class.
            foreach (var propInfo in itemTypeInfo.GetProperties(_cacheProperties))
            {
                var prop_csi = itemTypeInfo.ClassStructure.Item(propInfo.ClassPath);
                if (prop_csi == null || prop_csi.ParentStructureItem == null
                                     || !itemTypeInfo.ClassStructure.LtOrEq(prop_csi, criteria_csi))
                {
                    continue;
                }
                var labelTxt = propInfo.Label;
                var name = propInfo.Name;
                var sortOrder = propInfo.SortOrder;

                // A property without a label shows its name.
                if (string.IsNullOrEmpty(labelTxt))
                {
                    labelTxt = name;
                }
                var dataType = propInfo.DataType;
                var dataSource = propInfo.DataSource;
                var propId = propInfo.Id;

                // The row id is the property id, and action is the name wrapped in single quotes,
                // so a property named weight gives 'weight' with its quotes.
                headerRowNode.SetAttribute("id", propId);
                headerRowNode.SetAttribute("action", "'" + name + "'");
                labelTableDataNode.InnerText = labelTxt;
                // fdt carries the data type name of the value cell as text.
                rendererTableDataNode.SetAttribute("fdt", DataTypesConverter.InnDataTypesToString(dataType));
                // A null sort order shows an empty cell.
                orderenTableDataNode.InnerText = sortOrder.HasValue ? sortOrder.ToString() : string.Empty;
                switch (dataType)
                {
                    // List, color list and multi-value list properties always get a list; a filter
                    // list gets one only when it has a data source. The when guard applies to the
                    // filter list label alone.
                    case InnovatorDataType.color_list_:
                    case InnovatorDataType.list_:
                    case InnovatorDataType.filter_list_ when !string.IsNullOrEmpty(dataSource):
                    case InnovatorDataType.mv_list_:
                    {
                        var key = Conversions.ToString(dataType) + ":" + dataSource;
                        int listNumber;
                        XmlElement listClone;
                        if (listsProperty.Contains(key))
                        {
                            var t = (object[])listsProperty[key];
                            listNumber = Conversions.ToInteger(t[0]);
                            listClone = (XmlElement)t[1];
                        }
                        else
                        {
                            // A new list is built under number numListNode. Clearing InnerText
                            // removes the previous list's items, and every list except a
                            // multi-value one begins with an empty choice.
                            listNode.InnerText = string.Empty;
                            listNode.SetAttribute("id", numListNode.ToString(CultureInfo.InvariantCulture));
                            if (dataType != InnovatorDataType.mv_list_)
                            {
                                listItemNode.SetAttribute("value", string.Empty);
                                listItemNode.SetAttribute("label", string.Empty);
                                listNode.AppendChild(listItemNode.CloneNode(true));
                            }
                            // Filter lists read FilterValue relationships and the others read
                            // Value relationships. A list that cannot be found leaves only the
                            // empty choice, and an entry without a label shows its value.
                            var listInfo = _cacheList.GetList(dataSource, CriteriaType.Id);
                            if (listInfo != null)
                            {
                                var relationship = dataType == InnovatorDataType.filter_list_ ? ListInfo.TypeOfRelationship.FilterValue : ListInfo.TypeOfRelationship.Value;
                                foreach (var element in listInfo.GetRelationships(relationship, string.Empty, _getItem))
                                {
                                    var value = BaseXml.GetNodeElement(element, "value");
                                    var lbl = BaseXml.GetNodeElement(element, "label");
                                    if (string.IsNullOrEmpty(lbl))
                                    {
                                        lbl = value;
                                    }
                                    listItemNode.SetAttribute("value", value);
                                    listItemNode.SetAttribute("label", lbl);
                                    listNode.AppendChild(listItemNode.CloneNode(true));
                                }
                            }
                            // List numbers start at 0 and rise by one for each list built, so the
                            // first list property gets 0 and the next gets 1.
                            var t = new object[2] {numListNode, listNode.CloneNode(true)};
                            numListNode = numListNode + 1;
                            listNumber = Conversions.ToInteger(t[0]);
                            listClone = (XmlElement)t[1];
                        }
                        // A listsInfo entry ties the row's property id to its list number. A copy
                        // of the list is appended to the table before the row itself.
                        listInfoNode.SetAttribute("rowID", propId);
                        var tmp = listNumber;
                        listInfoNode.SetAttribute("listNumber", Conversions.ToString(tmp));
                        listsInfoNode.AppendChild(listInfoNode.CloneNode(true));
                        var nlst = listClone;
                        table.AppendChild(nlst.CloneNode(true));
                        break;
                    }
                }
                // Every accepted property adds one row, whether or not it is list-typed.
                table.AppendChild(headerRowNode.CloneNode(true));
            }
            // The table element is taken before the borders are made and then appended inside
            // them, so the finished table becomes the body content.
            var nd = outDom.DocumentElement;
            var border = Soap.MakeBordersImplementation(outDom);
            border.AppendChild(nd);
        }

        /// <summary>
        /// Builds the tab bar for an item type: a Parameters tab when its class structure has more
        /// than one item, and one tab per relationship type that is not hidden. Tabs joined by rows
        /// of the exclusion table get exclude_tab entries on both sides. When an item id is given,
        /// each such tab also gets the count of that item's relationships. Tabs are then sorted by
        /// sort_order through XSLT and placed in the SOAP borders of outDom.
        /// </summary>
        public void GenerateRelationshipsTabbar(XmlDocument inDom, XmlDocument outDom)
        {
            var requestNode = Soap.GetNotNullRequestItem(inDom, _errorLookup);
            var itemId = requestNode.GetAttribute("id");
            var itemType = _cacheItemType.GetItemType(requestNode);
            var itemTypeId = itemType.Id;
            // The Parameters tab has no sort_order. In an XSLT 1.0 numeric sort a missing key is
            // NaN, which sorts first, so this tab stays in front.
            var isPolymorphic = itemType.ClassStructure.Items.Count > 1;

            var resultDom = BaseXml.CreateNewXMLDocument();
            XmlHelper.LoadXml(resultDom, "<tabbar/>");

            var tabbarNode = resultDom.DocumentElement;
            var tabModel = resultDom.CreateElement("tab");
            XmlElement tab;
            if (isPolymorphic)
            {
                tab = (XmlElement)tabModel.CloneNode(true);
                tab.SetAttribute("label", "Parameters");
                tab.SetAttribute("id", "Parameters");
                tabbarNode.AppendChild(tab);
            }

            var tableHideIn = _database.InnDatabase.GetTableName("HIDE_IN");
            var tableExcl = _database.InnDatabase.GetTableName("EXCLUSION");
            const string excludeTabTagName = "exclude_tab";
            const string elTagName = "exclusions";

            string query;
            var db = _database.InnDatabase;
            var id_list = new InnovatorDBCommandParameterCollection();
            // Relationship types hidden everywhere, the type named Workflow, and types without a
            // source id never become tabs.
            var relationshipTypes = _cacheRelationshipType.GetRelTypesList(itemTypeId, true);
            var relationshipIds = new List<string>();
            foreach (var relTypeInfo in relationshipTypes)
            {
                if(!(relTypeInfo.HideInAll || string.Equals(relTypeInfo.Name, "Workflow", StringComparison.Ordinal))
                   && !string.IsNullOrEmpty(relTypeInfo.SourceId))
                {
                    relationshipIds.Add(relTypeInfo.Id);
                }
            }
            var ids = string.Empty;
            if (relationshipIds.Count > 0)
            {
                // IsIdListStandard fills ids with the text placed inside IN (...) and may rewrite
                // strIds, which becomes the @ids value. If it rejects the list, an
                // ArgumentException ends the call.
                var strIds = string.Join(",", relationshipIds);
                var param = "@ids";
                if (db.IsIdListStandard(ref strIds, param, ref ids))
                {
                    id_list.Clear();
                    id_list.Add(param, InnovatorDataType.text_, strIds);
                }
                else
                {
                    throw new ArgumentException("Corrupted db. Non standard IDList=" + strIds);
                }

                // Types listed in the hide-in table with hide_in 'tab view' are removed from the
                // visible list.
                query = "SELECT r.id FROM " + db.GetTableName("RelationshipType") + " r INNER JOIN " + tableHideIn + " h ON r.id=h.source_id WHERE r.id IN (" + ids + ") AND h.hide_in=@hide_in";
                id_list.Add("@hide_in", InnovatorDataType.string_, "tab view");
                var dataset = db.ExecuteSelectCommand(query, id_list);
                while (!dataset.Eof)
                {
                    relationshipIds.Remove(dataset.GetValue<string>(0));
                    dataset.MoveNext();
                }
            }

            // Tabs are added in the order of relationshipTypes. A missing sort order becomes '0',
            // and a missing label becomes the type name.
            foreach (var relTypeInfo in relationshipTypes)
            {
                if (relationshipIds.Contains(relTypeInfo.Id))
                {
                    var label = relTypeInfo.Label;
                    var sortOrder = relTypeInfo.SortOrder.HasValue ? Conversions.ToString(relTypeInfo.SortOrder) : "0";

                    if (string.IsNullOrEmpty(label))
                    {
                        label = relTypeInfo.Name;
                    }

                    tab = (XmlElement) tabModel.CloneNode(true);
                    tab.SetAttribute("id", relTypeInfo.Id);
                    tab.SetAttribute("label", label);
                    tab.SetAttribute("sort_order", sortOrder);
                    tab.SetAttribute("type_name", relTypeInfo.ItemTypeName);
                    tabbarNode.AppendChild(tab);
                }
            }

            // Collects each visible type that appears in the exclusion table together with another
            // visible type, without duplicates.
            var excludedAffectedRelationshipIds = new List<string>();
            if (relationshipIds.Count > 0)
            {
                var strIds = string.Join(",", relationshipIds);
                var param = "@ids";
                ids = string.Empty;
                if (db.IsIdListStandard(ref strIds, param, ref ids))
                {
                    id_list.Clear();
                    id_list.Add(param, InnovatorDataType.text_, strIds);
                }
                else
                {
                    throw new ArgumentException("Corrupted db. Non standard IDList=" + strIds);
                }

                // Reads only exclusions whose two ends are both visible tabs.
                query = " SELECT source_id, related_id" +
                        " FROM " + tableExcl +
                        " WHERE source_id IN (" + ids + ")" +
                        " AND related_id IN (" + ids + ")";

                var dataset = db.ExecuteSelectCommand(query, id_list);
                if (!dataset.Eof)
                {
                    while (!dataset.Eof)
                    {
                        var sourceId = dataset.GetValue<string>("source_id");
                        var relatedId = dataset.GetValue<string>("related_id");
                        if (!excludedAffectedRelationshipIds.Contains(sourceId))
                        {
                            excludedAffectedRelationshipIds.Add(sourceId);
                        }
                        if (!excludedAffectedRelationshipIds.Contains(relatedId))
                        {
                            excludedAffectedRelationshipIds.Add(relatedId);
                        }

                        // Each exclusion row marks both tabs. For a row (A, B), the first pass
                        // gives tab B an exclude_tab with id A; after the swap, tab A gets one
                        // with id B. The exclusions container is created on first use.
                        for (var i = 0; i <= 1; i++)
                        {
                            if (i == 1)
                            {
                                var t = relatedId;
                                relatedId = sourceId;
                                sourceId = t;
                            }
                            var exclusionsNode = tabbarNode.SelectSingleNode("tab[@id='" + relatedId + "']/" + elTagName);
                            if (exclusionsNode == null)
                            {
                                exclusionsNode = tabbarNode.SelectSingleNode("tab[@id='" + relatedId + "']").AppendChild(resultDom.CreateElement(elTagName));
                            }
                            var excludeElement = resultDom.CreateElement(excludeTabTagName);
                            excludeElement.SetAttribute("id", sourceId);
                            exclusionsNode.AppendChild(excludeElement);
                        }
                        dataset.MoveNext();
                    }
                }

                // Counts this item's relationships in every affected type with one UNION ALL
                // query. It holds one SELECT COUNT(*) per type, in the order of
                // excludedAffectedRelationshipIds.
                if (!string.IsNullOrEmpty(itemId) && excludedAffectedRelationshipIds.Count > 0)
                {
                    var sb = new StringBuilder();
                    for (var i = 0; i < excludedAffectedRelationshipIds.Count; ++i)
                    {
                        for (var j = 0; j < relationshipTypes.Count; ++j)
                        {
                            var rti = relationshipTypes[j];
                            if (Operators.CompareString(excludedAffectedRelationshipIds[i], rti.Id, false) == 0)
                            {
                                if (sb.Length > 0)
                                {
                                    sb.Append(" UNION ALL ");
                                }
                                sb.Append("SELECT COUNT(*) FROM ");
                                sb.Append(_database.InnDatabase.GetTableName(rti.InstanceData));
                                sb.Append(" WHERE source_id=@id");
                            }
                        }
                    }
                    id_list.Clear();
                    id_list.Add("@id", InnovatorDataType.item_, itemId);
                    dataset = db.ExecuteSelectCommand(sb.ToString(), id_list);
                    var cnt = 0;
                    // The n-th result row is stored as relationships_in_db on the tab of the n-th
                    // affected id.
                    while (!dataset.Eof)
                    {
                        ((XmlElement)tabbarNode.SelectSingleNode("tab[@id='" + excludedAffectedRelationshipIds[cnt] + "']")).SetAttribute("relationships_in_db", Conversions.ToInteger(dataset[0]).ToString(CultureInfo.InvariantCulture));
                        cnt = cnt + 1;
                        dataset.MoveNext();
                    }
                }
            }
            // Sorts the tab elements numerically by sort_order and copies each unchanged; XSLT 1.0
            // keeps equal keys in document order. DTD processing is prohibited while the
            // stylesheet is read.
            try
            {
                var xslt = new XslCompiledTransform();
                using (var stringReader = new StringReader("<xsl:stylesheet version='1.0' xmlns:xsl='http://www.w3.org/1999/XSL/Transform'>" +
                                                           "<xsl:template match='/tabbar'> <tabbar> <xsl:apply-templates select='tab'>   <xsl:sort data-type='number' select='@sort_order'/> </xsl:apply-templates> </tabbar>" +
                                                           "</xsl:template><xsl:template match='tab'> <xsl:copy-of select='.'/></xsl:template></xsl:stylesheet>"))
                {
                    var xsltextReader = new XmlTextReader(stringReader);
                    xsltextReader.DtdProcessing = DtdProcessing.Prohibit;
                    using (xsltextReader)
                    {
                        xslt.Load(xsltextReader, null, null);
                    }
                }
                // The sorted text replaces resultDom. Its root is imported into the borders of
                // outDom because it belongs to another document.
                using (var t = new StringWriter(CultureInfo.InvariantCulture))
                {
                    xslt.Transform(tabbarNode.OwnerDocument.CreateNavigator(), null, t);
                    XmlHelper.LoadXml(resultDom, t.ToString());
                }
                var border = Soap.MakeBordersImplementation(outDom);
                border.AppendChild(outDom.ImportNode(resultDom.DocumentElement, true));
            }
            catch (Exception exc)
            {
                // A failure while building or running the transform becomes a general server fault
                // carrying the exception message. Errors from the SQL above are not caught here.
                var msg = _errorLookup.Lookup("GenerateRelationshipsTabbar_InternalError");
                Soap.SetErrorMessage(outDom, FaultCodes.Aras_GeneralServerFault, msg, "Xsl transformation failed: " + exc.Message);
            }
        }

        /// <summary>
        /// Builds the editable grid definition for one relationship type: a table XML with headers,
        /// one column per visible property, fixed popup menu entries and combo lists. A Script
        /// element follows, whose JavaScript lists every column in propsArr with its name, side,
        /// data type, data source and property id. The script also sets the related type name, its
        /// dependency flag, the empty-row template and the per-column background colours.
        /// </summary>
        public void GenerateRelationshipsTable(XmlDocument inDom, XmlDocument outDom)
        {
            var itemNode = Soap.GetNotNullRequestItem(inDom, _errorLookup);
            // The relationshiptype attribute must hold the relationship type id. Without it a
            // fault is written and nothing else is built.
            var relationshipId = itemNode.GetAttribute("relationshiptype");

            if (string.IsNullOrEmpty(relationshipId))
            {
                var msg = _errorLookup.Lookup("GenerateRelationshipsTabbar_InternalError");
                Soap.SetErrorMessage(outDom, FaultCodes.Aras_GeneralServerFault, msg, "GetItemGrid: GenerateRelationshipsTable: Wrong input parameters");
                return;
            }

            var border = Soap.MakeBordersImplementation(outDom);
            var listsDom = BaseXml.CreateNewXMLDocument();
            // Lists 0 and 1 exist from the start with only an empty item. Columns with no usable
            // list point at COMBO:0, and lists built below are numbered from 2.
            XmlHelper.LoadXml(listsDom, "<table delim='|' editable='true' font='Dialog-9' link_func='onLink' draw_grid='true' column_draggable='true' enableHtml='false' bgInvert='true' onXMLLoaded='onXmlLoaded'  enterAsTab='false' thinBorder='true' onDoubleClick='onGridDoubleClick' onStart='onGridLoad' onEditCell='onGridCellEdit'  onMenuInit='onPopupMenuInit' onMenuClick='onPopupMenuClick' onKeyPressed='onGridKeyPressed' multiselect='true' onClick='onGridRowSelect'> <thead /><columns/><list id='0'><listitem value='' label=''/></list><list id='1'><listitem value='' label=''/></list><menu><menuitem label='View item'/><menuitem label='View relationship'/><menuitem label='View file'/><menuitem label='-'/><menuitem label='Add new'/><menuitem label='Add existing'/><menuitem label='Delete'/><menuitem label='-'/><menuitem label='Lock'/><menuitem label='Unlock'/><menuitem label='-'/><menuitem label='Check Out'/><menuitem label='Check In'/></menu></table>");

            var tableNode = listsDom.DocumentElement;
            var headersParentNode = listsDom.SelectSingleNode("/table/thead");
            var columnsParentNode = listsDom.SelectSingleNode("/table/columns");
            // headerNode and columnNode are templates cloned for each column, so changing them
            // after a clone does not alter columns already added.
            var headerNode = listsDom.CreateElement("th");
            var columnNode = listsDom.CreateElement("column");
            headerNode.SetAttribute("align", "c");

            var rti = _cacheRelationshipType.GetRelTypeInfo(CriteriaForRelationshipType.Id, relationshipId);
            // relationshipName holds the relationship item type id. It is bound as the source_id
            // of relationship-side properties.
            var relationshipName = rti.RelationshipId;
            var relatedId = rti.RelatedId;
            var relatedItemTypeName = rti.RelatedItemTypeName;
            var dependent = "false";
            // With a related item type, RELATED_IS_DEPENDENT comes from that type's IsDependent
            // flag. Otherwise the name is emptied and the flag stays false.
            if (!string.IsNullOrEmpty(relatedId))
            {
                dependent = _cacheItemType.GetItemType(CriteriaType.Name, relatedItemTypeName).IsDependent ? "true" : "false";
            } else
            {
                relatedId = string.Empty;
                relatedItemTypeName = string.Empty;
            }

            var gridView = rti.GridView;
            if (string.IsNullOrEmpty(gridView))
            {
                gridView = "left";
            }

            // Starts the script. For a dependent related type named Part it reads: var
            // RELATED_IT_NAME = 'Part'; var RELATED_IS_DEPENDENT = true;
            var js = $"var RELATED_IT_NAME = '{relatedItemTypeName}';\r\nvar RELATED_IS_DEPENDENT = {dependent};\r\n";
            var columnIndex = 0;

            // Next free list number, after the two fixed lists.
            var listIndex = 2;
            string priorityStr;
            // Same grid-view rule as in PopulateRelationshipsTable: the value is the sort key of
            // relationship-side rows, and related-side rows use 2.
            if (string.Equals(gridView, "intermix", StringComparison.Ordinal))
            {
                priorityStr = "2";
            }
            else if (string.Equals(gridView, "left", StringComparison.Ordinal))
            {
                priorityStr = "3";
            }
            else
            {
                priorityStr = "1";
            }

            const string labelColumn = "label";
            const string isHiddenColumn = "is_hidden2";
            const string nameColumn = "name";
            var db = _database.InnDatabase;
            const string handlerOneValueName = "|";

            // extraColBg collects one colour per column, each followed by '|', and handlerOne
            // collects one ' |' per column. They become BGCOLOR_const and EMPTYROW_const at the
            // end.
            var extraColBg = string.Empty;
            var handlerOne = handlerOneValueName;

            var propTable = db.GetTableName("Property");
            var idList = new InnovatorDBCommandParameterCollection();
            string query;
            // With a related item type, a 24-wide non-editable column 0 is added. It gets a white
            // background, the empty-row template starts as '| |', and propsArr[0] describes it
            // with name and DRL 'L'.
            if (!string.IsNullOrEmpty(relatedId))
            {
                headerNode.InnerText = string.Empty;
                var newColumnNode = (XmlElement) columnNode.CloneNode(true);
                newColumnNode.SetAttribute("width", "24");
                newColumnNode.SetAttribute("edit", "NOEDIT");
                newColumnNode.SetAttribute("align", "center");
                newColumnNode.SetAttribute("order", Conversions.ToString(columnIndex));
                headersParentNode.AppendChild(headerNode.CloneNode(true));
                columnsParentNode.AppendChild(newColumnNode);

                extraColBg = "#ffffff|";
                handlerOne = "| |";
                columnIndex = columnIndex + 1;

                js += $"propsArr[0]=new Object();propsArr[0].name='L';propsArr[0].DRL='L';propsArr[0].data_type='';propsArr[0].data_source='';propsArr[0].propID='';";
                idList.Add("@relship_id_id", InnovatorDataType.item_, relationshipName);
                idList.Add("@related_id_id", InnovatorDataType.item_, relatedId);
                idList.Add("@int_two", InnovatorDataType.integer_, 2);

                // The relationship-side priority is inlined from priorityStr, which holds only 1,
                // 2 or 3; the other values are parameters. Rows are the union of relationship and
                // related properties that are not hidden. They are ordered by priority, sort order
                // (nulls as 1000000) and name.
                query = $" SELECT * FROM ("
                        + $"   SELECT {db.sqlNull()}({labelColumn},{nameColumn}) header, {nameColumn}, id, "
                        + $"    {db.sqlNull()}(column_width,@int_120) col_width, {db.sqlNull()}(column_alignment,@str_left) col_alignment, @str_zero is_related, "
                        + $"    {db.sqlNull()}(data_type,@str_whitespace) d_type, {db.sqlNull()}(data_source,@str_whitespace) d_source, {isHiddenColumn}, "
                        + $"    {db.sqlNull()}(sort_order,@int_1000000) s_order, {priorityStr} prior1, "
                        + $"    {db.sqlNull()}(pattern,@date_pattern) date_pattern"
                        + $"   FROM {propTable}"
                        + "   WHERE source_id=@relship_id_id"
                        + "   UNION"
                        + $"   SELECT {db.sqlNull()}({labelColumn},{nameColumn}) header, {nameColumn}, id, "
                        + $"    {db.sqlNull()}(column_width,@int_120) col_width, {db.sqlNull()}(column_alignment,@str_left) col_alignment, @str_one is_related, "
                        + $"    {db.sqlNull()}(data_type,@str_whitespace) d_type, {db.sqlNull()}(data_source,@str_whitespace) d_source, {isHiddenColumn}, "
                        + $"    {db.sqlNull()}(sort_order,@int_1000000) s_order, @int_two prior1, "
                        + $"    {db.sqlNull()}(pattern,@date_pattern) date_pattern"
                        + $"   FROM {propTable}"
                        + "   WHERE source_id=@related_id_id) tmp"
                        + $" WHERE {db.sqlNull()}({isHiddenColumn},@str_zero)=@is_hidden2"
                        + $" ORDER BY prior1, s_order, {nameColumn}";
            }
            else
            {
                idList.Add("@relship_id_id", InnovatorDataType.item_, relationshipName);
                // Without a related type only relationship properties are read, ordered by sort
                // order and then name.
                query = $" SELECT * FROM ("
                        + $"   SELECT {db.sqlNull()}({labelColumn},{nameColumn}) header, {nameColumn}, id, "
                        + $"    {db.sqlNull()}(column_width,@int_120) col_width, {db.sqlNull()}(column_alignment,@str_left) col_alignment, @str_zero is_related, "
                        + $"    {db.sqlNull()}(data_type,@str_whitespace) d_type, {db.sqlNull()}(data_source,@str_whitespace) d_source, {isHiddenColumn}, "
                        + $"    {db.sqlNull()}(sort_order,@int_1000000) s_order, "
                        + $"    {db.sqlNull()}(pattern,@date_pattern) date_pattern"
                        + $"   FROM {propTable}"
                        + "   WHERE source_id=@relship_id_id)  tmp"
                        + $" WHERE {db.sqlNull()}({isHiddenColumn},@str_zero)=@is_hidden2"
                        + $" ORDER BY s_order, {nameColumn}";
            }

            // These parameters are shared by both query texts, so they are added after the branch.
            // MM/dd/yyyy fills in for a property without a pattern and becomes the inputformat of
            // date columns.
            idList.Add("@date_pattern", InnovatorDataType.string_, "MM/dd/yyyy");
            idList.Add("@str_left", InnovatorDataType.string_, "left");
            idList.Add("@str_zero", InnovatorDataType.string_, "0");
            idList.Add("@str_one", InnovatorDataType.string_, "1");
            idList.Add("@int_120", InnovatorDataType.integer_, 120);
            idList.Add("@int_1000000", InnovatorDataType.integer_, 1000000);
            idList.Add("@is_hidden2", InnovatorDataType.boolean_, "0");
            idList.Add("@str_whitespace", InnovatorDataType.string_, " ");

            var dataset = db.ExecuteSelectCommand(query, idList);

            // Each row adds one header and one column in query order. columnIndex continues after
            // the icon column, so order attributes and propsArr indexes match.
            while (!dataset.Eof)
            {
                var propId = dataset.GetValue<string>("id");
                var propName = dataset.GetValue<string>("name");
                var propDataType = dataset.GetValue<string>("d_type");
                var propDataSource = (dataset.GetValue<string>("d_source") ?? string.Empty).Trim();
                // DRL is R for a related item property and D for a relationship property.
                var relShipSrc = string.Equals(dataset["is_related", null]?.ToString(), "1", StringComparison.Ordinal) ? "R" : "D";

                // Related columns get a white background and relationship columns light grey.
                extraColBg = string.Equals(dataset["is_related", null]?.ToString(), "1", StringComparison.Ordinal) ? extraColBg + "#ffffff|" : extraColBg + "#f3f3f3|";

                // Adds one propsArr entry per column, at the same index as the column's order
                // attribute.
                js = js
                     + "propsArr[" + Conversions.ToString(columnIndex) + "]=new Object();"
                     + "propsArr[" + Conversions.ToString(columnIndex) + "].name='" + propName + "';"
                     + "propsArr[" + Conversions.ToString(columnIndex) + "].DRL='" + relShipSrc + "';"
                     + "propsArr[" + Conversions.ToString(columnIndex) + "].data_type='" + propDataType + "';"
                     + "propsArr[" + Conversions.ToString(columnIndex) + "].data_source='" + propDataSource + "';"
                     + "propsArr[" + Conversions.ToString(columnIndex) + "].propID='" + propId + "';" + "\r\n";

                headerNode.InnerText = dataset.GetValue<string>("header");
                var curColumnNode = (XmlElement) columnNode.CloneNode(true);
                curColumnNode.SetAttribute("edit", "FIELD");
                curColumnNode.SetAttribute("order", Conversions.ToString(columnIndex));
                // Width and alignment come from the query, with 120 and 'left' when the property
                // has none.
                curColumnNode.SetAttribute("width", dataset.GetValue<string>("col_width"));
                curColumnNode.SetAttribute("align", dataset.GetValue<string>("col_alignment"));
                handlerOne = handlerOne + " |";
                // Integer and decimal columns sort numerically with '#####', float columns with
                // '###.##', and date columns sort as dates using the property pattern. All three
                // use locale enUS.
                if (string.Equals(propDataType, "integer", StringComparison.Ordinal) || string.Equals(propDataType, "decimal", StringComparison.Ordinal))
                {
                    curColumnNode.SetAttribute("sort", "NUMERIC");
                    curColumnNode.SetAttribute("inputformat", "#####");
                    curColumnNode.SetAttribute("locale", "enUS");
                }
                else if (string.Equals(propDataType, "float", StringComparison.Ordinal))
                {
                    curColumnNode.SetAttribute("sort", "NUMERIC");
                    curColumnNode.SetAttribute("inputformat", "###.##");
                    curColumnNode.SetAttribute("locale", "enUS");
                }
                else if (string.Equals(propDataType, "date", StringComparison.Ordinal))
                {
                    curColumnNode.SetAttribute("sort", "DATE");
                    curColumnNode.SetAttribute("inputformat", dataset.GetValue<string>("date_pattern"));
                    curColumnNode.SetAttribute("locale", "enUS");
                }
                else if (string.Equals(propDataType, "color", StringComparison.Ordinal))
                {
                    curColumnNode.SetAttribute("bgInvert", "false");
                }
                else if (string.Equals(propDataType, "list", StringComparison.Ordinal) || string.Equals(propDataType, "color list", StringComparison.Ordinal) || string.Equals(propDataType, "filter list", StringComparison.Ordinal))
                {
                    // Color list columns keep their own background. A list column without a data
                    // source, or whose list gives no XML, edits with the empty list 0.
                    if (string.Equals(propDataType, "color list", StringComparison.Ordinal))
                    {
                        curColumnNode.SetAttribute("bgInvert", "false");
                    }
                    if (string.IsNullOrEmpty(propDataSource))
                    {
                        curColumnNode.SetAttribute("edit", "COMBO:0");
                    }
                    else
                    {
                        // The list's XML is only read for its Value elements. A new list element
                        // numbered listIndex is built with an empty first choice and one listitem
                        // per value; a missing label falls back to the value. The first such
                        // column gets COMBO:2 and list id 2.
                        var relListNode = _cacheList.GetList(propDataSource, CriteriaType.Id).ToXml(listsDom);
                        if (relListNode == null)
                        {
                            curColumnNode.SetAttribute("edit", "COMBO:0");
                        }
                        else
                        {
                            curColumnNode.SetAttribute("edit", "COMBO:" + Conversions.ToString(listIndex));
                            var listValuesNodeList = relListNode.SelectNodes("Value");
                            relListNode = listsDom.CreateElement("list");
                            relListNode.SetAttribute("id", Conversions.ToString(listIndex));
                            var valueNode = listsDom.CreateElement("listitem");
                            valueNode.SetAttribute("value", string.Empty);
                            valueNode.SetAttribute("label", string.Empty);
                            relListNode.AppendChild(valueNode.CloneNode(true));
                            foreach (XmlElement xmlElement in listValuesNodeList)
                            {
                                var value = xmlElement.GetAttribute("value");
                                var label = xmlElement.GetAttribute("label");
                                if (string.IsNullOrEmpty(label))
                                {
                                    label = value;
                                }
                                valueNode.SetAttribute("value", value);
                                valueNode.SetAttribute("label", label);
                                relListNode.AppendChild(valueNode.CloneNode(true));
                            }
                            tableNode.AppendChild(relListNode);
                            listIndex = listIndex + 1;
                        }
                    }
                }
                headersParentNode.AppendChild(headerNode.CloneNode(true));
                columnsParentNode.AppendChild(curColumnNode);
                columnIndex = columnIndex + 1;
                dataset.MoveNext();
            }

            // With no columns at all, extraColBg is empty. A single space keeps the Substring
            // below from getting a negative length and yields an empty colour string.
            if (string.IsNullOrEmpty(extraColBg))
            {
                extraColBg = " ";
            }
            // Cuts the trailing '|' and emits both templates. With an icon column and two
            // relationship properties, EMPTYROW_const is '| | | |' and BGCOLOR_const is
            // '#ffffff|#f3f3f3|#f3f3f3'.
            js = js + $"EMPTYROW_const='{handlerOne}';\r\nBGCOLOR_const='{extraColBg.Substring(0, extraColBg.Length - 1)}'.split('|');";
            var jsNode = outDom.CreateElement("Script");
            jsNode.InnerText = js;

            // The table comes from listsDom, so it is imported before being placed in the borders;
            // the Script element follows it.
            border.AppendChild(outDom.ImportNode(listsDom.DocumentElement, true));
            border.AppendChild(jsNode);
        }

        /// <summary>
        /// Loads a Grid item with its method, query, columns and events. It answers with that item,
        /// an XSLT stylesheet that turns item XML into grid rows, per-column metadata and the data
        /// for list columns. Columns flagged starts_nested_row open a nested level, so the
        /// stylesheet emits child rows for nested items. Their ids are built from the path down
        /// from the root item.
        /// </summary>
        public void GetConfigurableGridMetadata(XmlDocument inDom, XmlDocument outDom)
        {
            // The Grid item may sit anywhere in the request; without it a general fault is
            // written.
            var gridNode = (XmlElement)inDom.SelectSingleNode("//Item[@type='Grid']");
            if (gridNode == null)
            {
                Soap.SetErrorMessage(outDom, FaultCodes.Aras_GeneralServerFault, "Criteria is not specified");
                return;
            }
            var id = XmlItem.GetNotEmptyId(gridNode, _errorLookup);
            var queryDoc = BaseXml.CreateNewXMLDocument();
            var gridDoc = BaseXml.CreateNewXMLDocument();
            var mainInnovator = new Innovator(_iomConnection);
            // One get brings the grid's name, query, method and merge path, and its method's type.
            // It also brings the Grid Column rows with their Column Event methods, and the grid's
            // Configurable Grid Event methods.
            string query = "<Item type='Grid' action='get' select='name,query,method,merge_path'>" +
                           "<id>{0}</id>" +
                           "<method><Item type='Method' action='get' select='method_type' isCriteria='0'/></method>" +
                           "<Relationships>" +
                           "<Item type='Grid Column' action='get' select='visible,label,width,align,xpath,property,starts_nested_row,datatype,sort,select_query,select_method,source_form,sort_order' isCriteria='0'>" +
                           "<Relationships><Item type='Column Event' action='get' select='grid_event,related_id,sort_order' isCriteria='0'>" +
                           "<related_id><Item type='Method' select='method_code' isCriteria='0'/></related_id>" +
                           "</Item></Relationships>" +
                           "</Item>" +
                           "<Item type='Configurable Grid Event' action='get' select='grid_event,related_id,sort_order' isCriteria='0'>" +
                           "<related_id><Item type='Method' select='method_code' isCriteria='0'/></related_id>" +
                           "</Item></Relationships></Item>";
            // The id is escaped before it is placed into the query text. GetNotEmptyId only makes
            // sure it is not empty.
            query = string.Format(CultureInfo.InvariantCulture, query, BaseXml.Escape4XML(id));
            XmlHelper.LoadXml(queryDoc, query);
            _getItem.GetItem(queryDoc, gridDoc);

            // Any fault ends the call. A copied fault whose code is zero is given the general
            // server fault code, so the caller sees an error.
            if (Soap.HasAnyFault(gridDoc))
            {
                BaseXml.CopyXmlDocument(outDom, gridDoc);
                if (Soap.HasZeroFault(outDom))
                {
                    Soap.SetFaultCode(outDom, FaultCodes.Aras_GeneralServerFault);
                }
                return;
            }

            gridNode = Soap.GetNotNullResponseItem(gridDoc, _errorLookup);

            var methodNameNodeValue = BaseXml.GetNodeElement(gridNode, "method");
            var queryStrNodeValue = BaseXml.GetNodeElement(gridNode, "query");
            // A grid needs either a query or a method; with neither, a fault is written.
            if (string.IsNullOrEmpty(methodNameNodeValue) && string.IsNullOrEmpty(queryStrNodeValue))
            {
                Soap.SetErrorMessage(outDom, FaultCodes.Aras_GeneralServerFault, "Neither query nor method is specified for the Grid");
                return;
            }
            var out2 = new StringBuilder();
            // The answer starts with the whole fetched Grid item wrapped in a grid element.
            out2.Append("<grid>");
            out2.Append(gridNode.OuterXml);
            out2.Append("</grid>");

            // Columns are handled in the order the get returned them. Their index is used for list
            // ids, column order and the props and xpaths slots.
            var colDefsNds = gridNode.SelectNodes("Relationships/Item[@type='Grid Column']");

            var levels = new StringBuilder();
            var listsXmls = new StringBuilder();
            var lists = new StringBuilder();
            var headers = new StringBuilder();
            var columns = new StringBuilder();

            // props holds each column's resolved property or null, and xpaths holds each column's
            // full path from the root item.
            int numColumns = colDefsNds.Count;
            PropertyInfo[] props = new PropertyInfo[numColumns];
            string[] xpaths = new string[numColumns];
            var xpathBuilder = string.Empty;
            var depth = 0;
            // Matches a predicate that is exactly @type followed by a quoted name of word
            // characters and spaces, capturing the name. For example, @type='Part BOM' gives Part
            // BOM.
            var reg = new Regex("^@type=['\"]([\\w ]+)['\"]$");

            // prepare column definitions
            for (var colInd = 0; colInd < numColumns; ++colInd)
            {
                var colDefNode = (XmlElement) colDefsNds.Item(colInd);
                var header = BaseXml.GetNodeElement(colDefNode, "label");
                var xpath = BaseXml.GetNodeElement(colDefNode, "xpath");
                var propertyName = BaseXml.GetNodeElement(colDefNode, "property");

                // A nested-row column adds its xpath to the shared prefix and is itself read at
                // '.'. It also closes the previous level by writing that level's column count into
                // levels, so columns A, B, C(nested), D give levels '2|2'.
                if (string.Equals(BaseXml.GetNodeElement(colDefNode, "starts_nested_row"), "1", StringComparison.Ordinal))
                {
                    xpathBuilder = xpathBuilder + xpath + "/";
                    xpath = ".";
                    if (colInd > 0)
                    {
                        levels.Append(depth);
                        levels.Append('|');
                        depth = 0;
                    }
                }

                depth = depth + 1;
                // Joins the prefix and the column xpath, then removes a trailing '/.' and any
                // '/./'. Prefix 'Relationships/Item[@type='Part BOM']/' plus '.' gives
                // 'Relationships/Item[@type='Part BOM']'. Double quotes become single quotes.
                var fullXPath = xpathBuilder + xpath;
                if (fullXPath.EndsWith("/.", StringComparison.Ordinal))
                {
                    fullXPath = fullXPath.Substring(0, fullXPath.Length - 2);
                }
                fullXPath = fullXPath.Replace("/./", "/").Replace("\"", "'");
                xpaths[colInd] = fullXPath;

                var columnCustAttrs = string.Empty;
                var hasList = false;
                var columnSourceItemTypeName = string.Empty;
                string columnEdit;
                // A property that PropertyInfo reports as not updatable is read-only, whatever its
                // datatype.
                if (new PropertyInfo(name: propertyName).NotUpdatable)
                {
                    columnEdit = "NOEDIT";
                }
                else
                {
                    var dataType = BaseXml.GetNodeElement(colDefNode, "datatype");
                    // For 'default' columns the item type is taken from the bracket predicates at
                    // the end of the path, read right to left. Nested brackets inside a predicate
                    // are skipped by searching further left whenever a ']' lies after the '[' just
                    // found.
                    if (string.Equals(dataType, "default", StringComparison.Ordinal))
                    {
                        // find the item type named in the trailing predicates of the xpath
                        var hasItemType = false;
                        var hasBrackets = fullXPath.EndsWith("]", StringComparison.Ordinal);
                        var strItemTypeName = string.Empty;
                        if (hasBrackets)
                        {
                            var lastBrLoc = fullXPath.Length;
                            while (hasBrackets && !hasItemType)
                            {
                                var closeBrLoc = lastBrLoc - 1;
                                var curOpenBr = closeBrLoc;
                                int curCloseBr;
                                do
                                {
                                    var searchFrom = curOpenBr - 1;
                                    curOpenBr = fullXPath.LastIndexOf("[", searchFrom, StringComparison.Ordinal);
                                    curCloseBr = fullXPath.LastIndexOf("]", searchFrom, StringComparison.Ordinal);
                                } while (curCloseBr > curOpenBr);
                                lastBrLoc = curOpenBr;
                                if (lastBrLoc < 1)
                                {
                                    hasBrackets = false;
                                }
                                else
                                {
                                    // Takes the text between the brackets. For
                                    // 'Item[@type='Part'][@id='1']', the first pass sees @id='1'
                                    // and finds no match. Because a ']' comes just before its '[',
                                    // the loop moves on to @type='Part' and finds Part.
                                    var tmpStr = fullXPath.Substring(lastBrLoc + 1, closeBrLoc - 1 - lastBrLoc);
                                    var mcTypeName = reg.Matches(tmpStr);
                                    hasItemType = mcTypeName.Count == 1;
                                    if (hasItemType)
                                    {
                                        strItemTypeName = mcTypeName[0].Groups[1].Value;
                                    }
                                    else
                                    {
                                        hasBrackets = string.Equals(fullXPath[lastBrLoc - 1].ToString(), "]", StringComparison.Ordinal);
                                    }
                                }
                            }
                        }
                        PropertyInfo prop = null;
                        if (hasItemType)
                        {
                            // The column is typed only when that item type exists and has a
                            // property with the column's name; otherwise it becomes read-only.
                            var itemType = _cacheItemType.TryGetItemType(CriteriaType.Name, strItemTypeName);
                            hasItemType = itemType != null;
                            if (hasItemType)
                            {
                                prop = _cacheProperties.GetPropertyInfo(itemType.Id, propertyName);
                                hasItemType = prop != null;
                            }
                        }
                        if (hasItemType)
                        {
                            // Configurable xml property
                            var propDataType = prop.DataType;
                            props[colInd] = prop;
                            // Federated, foreign and sequence properties are read-only. List types
                            // get a list element whose id is the column index, with edit COMBO or,
                            // for multi-value lists, MV_LIST. Dates and numbers get a sort kind, a
                            // format and the session locale. Item references record the referenced
                            // type name and edit as 'File' when that type is named File.
                            if (prop.IsFederated || propDataType == InnovatorDataType.foreign_ || propDataType == InnovatorDataType.sequence_)
                            {
                                columnEdit = "NOEDIT";
                            }
                            else if (propDataType == InnovatorDataType.color_list_ || propDataType == InnovatorDataType.list_ || propDataType == InnovatorDataType.filter_list_ ||
                                     propDataType == InnovatorDataType.mv_list_)
                            {
                                lists.Append("<list id='");
                                lists.Append(colInd);
                                lists.Append("'>");
                                AppendListValues(lists, listsXmls, prop);
                                lists.Append("</list>");
                                columnEdit = "COMBO:" + colInd.ToString(CultureInfo.InvariantCulture);
                                if (propDataType == InnovatorDataType.mv_list_)
                                {
                                    columnEdit = "MV_LIST:" + colInd.ToString(CultureInfo.InvariantCulture);
                                }
                                hasList = true;
                            }
                            else if (propDataType == InnovatorDataType.date_)
                            {
                                columnCustAttrs = string.Format(CultureInfo.InvariantCulture, " sort='DATE' inputformat='{0}' locale='{1}'",
                                    BaseXml.Escape4XML(mainInnovator.getI18NSessionContext().GetUIDatePattern(prop.Pattern)), BaseXml.Escape4XML(_sessionI18NProvider.GetSessionI18nContext().GetLocale()));
                                columnEdit = "FIELD";
                            }
                            else if (propDataType == InnovatorDataType.integer_ || propDataType == InnovatorDataType.decimal_ || propDataType == InnovatorDataType.float_)
                            {
                                columnCustAttrs = string.Format(CultureInfo.InvariantCulture, " sort='NUMERIC' locale='{0}'", BaseXml.Escape4XML(_sessionI18NProvider.GetSessionI18nContext().GetLocale()));
                                columnEdit = "FIELD";
                            }
                            else if (propDataType == InnovatorDataType.item_)
                            {
                                var refItemType = _cacheItemType.GetItemType(CriteriaType.Id, prop.DataSource);
                                columnSourceItemTypeName = refItemType.Name;
                                columnEdit = refItemType != null && refItemType.Name == "File" ? "File" : "FIELD";
                            }
                            else
                            {
                                columnEdit = "FIELD";
                            }

                            // For a non-federated item, date, color, image, text or formatted text
                            // property, the header gets ' [...]'.
                            if (!prop.IsFederated)
                            {
                                if (propDataType == InnovatorDataType.item_ || propDataType == InnovatorDataType.date_ || propDataType == InnovatorDataType.color_ || propDataType == InnovatorDataType.image_
                                    || propDataType == InnovatorDataType.text_ || propDataType == InnovatorDataType.formatted_text_)
                                {
                                    header += " [...]";
                                }
                            }
                        }
                        else
                        {
                            columnEdit = "NOEDIT";
                        }
                    }
                    else if (string.Equals(dataType, "federated", StringComparison.Ordinal))
                    {
                        columnEdit = "NOEDIT";
                    }
                    else
                    {
                        // configurable non xml property
                        columnEdit = "FIELD";
                        // Datatypes other than default and federated are editable fields. The
                        // unbound_multi, bound_multi and bound_select kinds also get ' [...]' in
                        // their header.
                        if (string.Equals(dataType, "unbound_multi", StringComparison.Ordinal) || string.Equals(dataType, "bound_multi", StringComparison.Ordinal)
                            || string.Equals(dataType, "bound_select", StringComparison.Ordinal))
                        {
                            header = header + " [...]";
                        }
                    }
                }

                // Every FIELD column without a list still gets an empty list element with its
                // column index; NOEDIT and File columns get none.
                if (!hasList && string.Equals(columnEdit, "FIELD", StringComparison.Ordinal))
                {
                    lists.Append("<list id='");
                    lists.Append(colInd);
                    lists.Append("'/>");
                }

                // prepare column header and definition
                headers.Append("<th align='c'>");
                headers.Append(BaseXml.Escape4XML(header));
                headers.Append("</th>");

                // A column whose visible value is '0' is written with width 0 and resizable false.
                string columnAlign = BaseXml.GetNodeElement(colDefNode, "align"), columnVisible = BaseXml.GetNodeElement(colDefNode, "visible"), columnWidth = BaseXml.GetNodeElement(colDefNode, "width");
                if (string.Equals(columnVisible, "0", StringComparison.Ordinal))
                {
                    columnWidth = "0";
                }
                columns.Append("<column order='");
                columns.Append(colInd);
                columns.Append("' width='");
                columns.Append(columnWidth);
                columns.Append("' ");
                if (string.Equals(columnVisible, "0", StringComparison.Ordinal))
                {
                    columns.Append("resizable='false' ");
                }
                columns.Append("align='");
                columns.Append(columnAlign);
                columns.Append("' edit='");
                columns.Append(columnEdit);
                columns.Append('\'');
                // Only item-reference columns carry dataSourceName.
                if (!string.IsNullOrEmpty(columnSourceItemTypeName))
                {
                    columns.Append(" dataSourceName='");
                    columns.Append(columnSourceItemTypeName);
                    columns.Append('\'');
                }
                columns.Append(columnCustAttrs);
                columns.Append("/>");
            }

            // Adds the last level's column count and removes the trailing '|'; with no columns,
            // levels stays empty.
            if (depth > 0)
            {
                levels.Append(depth);
                levels.Append('|');
            }
            if (levels.Length > 0)
            {
                levels.Remove(levels.Length - 1, 1);
            }

            // construct grid xml
            out2.Append("<xslt><xsl:stylesheet version='1.0' xmlns:xsl='http://www.w3.org/1999/XSL/Transform' xmlns:msxsl='urn:schemas-microsoft-com:xslt' xmlns:aras='http://www.aras-corp.com'" + " xmlns:specialns='specialurl'>" + "<cssfunctions_placeholder/>" + "<xsl:output method='xml' version='1.0' omit-xml-declaration='yes' encoding='UTF-8'/>" + 
            "<xsl:template name='calcXPath'><xsl:param name='targetNd'/><xsl:param name='currentNd'/><xsl:call-template name='calcXPath_step2'><xsl:with-param name='targetCount' select='count($targetNd//" + "*)' /><xsl:with-param name='currentNd' select='$currentNd' />" + 
            "</xsl:call-template></xsl:template>" + "<xsl:template name='calcXPath_step2'><xsl:param name='targetCount'/><xsl:param name='currentNd'/>" + "<xsl:if test='$targetCount &gt; count($currentNd//*)'>" + 
            "<xsl:call-template name='calcXPath_step2'><xsl:with-param name='targetCount' select='$targetCount'/><xsl:with-param name='currentNd' select='$currentNd/..'/></xsl:call-template>/<xsl:value-of select='local-name($currentNd)'/>" + 
            "<xsl:if test=\"local-name($currentNd)='Item'\">" + "<xsl:if test='$currentNd/@type'>[@type='<xsl:value-of select='$currentNd/@type'/>']</xsl:if>" + 
            "[@id='<xsl:value-of select='$currentNd/@id'/>']</xsl:if></xsl:if></xsl:template>" + "<xsl:template match='*'><table delim='|' editable='true' levels='");
            // The stylesheet head just appended keeps the cssfunctions placeholder as a literal
            // element. calcXPath walks up from currentNd while it has fewer descendants than
            // targetNd, then writes those steps top-down as '/name', adding [@type=...][@id=...]
            // for Item steps. For a BOM Item under a Part it yields
            // '/Relationships/Item[@type='Part BOM'][@id='B']'. The match template writes the
            // table head, columns and lists, then applies TableContent.
            out2.Append(levels);
            out2.Append("' font='Dialog-9' enableHTML='false' draw_grid='true' multiselect='true' column_draggable='false' enterAsTab='false' bgInvert='true'><thead>");
            out2.Append(headers);
            out2.Append("</thead><columns>");
            out2.Append(columns);
            out2.Append("</columns>");
            out2.Append(lists);
            out2.Append("<xsl:apply-templates select='self::*' mode='TableContent'/></table></xsl:template>");
            // prepare TableContent xslt block
            out2.Append("<xsl:template match='*' mode='TableContent'><xsl:for-each select=\"Item");
            // The row loop filters Item children by the type text '{$RootItemTypeName}' written
            // here. It skips items that are deleted or purged, or that sit inside such an Item.
            // id0 is the row's own path step and pNd0 the row node.
            out2.Append("[@type='{$RootItemTypeName}']");
            out2.Append("[not(ancestor-or-self::Item[@action='delete' or @action='purge'])]");
            out2.Append("\"><xsl:variable name='id0'>Item[@type='<xsl:value-of select='@type'/>'][@id='<xsl:value-of select='@id'/>']</xsl:variable>" + 
            "<xsl:variable name='pNd0' select='.'/>");
            // When the first column does not start a nested row, the root row Item is opened here
            // with id $id0; otherwise the nested branch opens it.
            if (numColumns > 0)
            {
                if (!string.Equals(BaseXml.GetNodeElement((XmlElement) colDefsNds.Item(0), "starts_nested_row"), "1", StringComparison.Ordinal))
                {
                    out2.Append("<Item><xsl:attribute " + "name='id'><xsl:value-of select='$id0'/></xsl:attribute>");
                }
            }
            // depth now counts the nested for-each blocks left open, so they can be closed at the
            // end.
            depth = 0;
            for (var colInd = 0; colInd < numColumns; ++colInd)
            {
                var colDefNode = (XmlElement) colDefsNds.Item(colInd);
                var xpath = BaseXml.GetNodeElement(colDefNode, "xpath");
                var propertyName = BaseXml.GetNodeElement(colDefNode, "property");
                var dataType = BaseXml.GetNodeElement(colDefNode, "datatype");
                var startsNestedRow = BaseXml.GetNodeElement(colDefNode, "starts_nested_row");
                var tmpVal = "tt" + colInd.ToString(CultureInfo.InvariantCulture);
                // A nested column closes the open row, loops over its xpath from the current node
                // while skipping deleted or purged items, and opens a child row. tN is the path
                // from the previous level's node, idN is the previous id plus that path, and pid
                // is the previous id. id0 'Item[@type='Part'][@id='A']' gives id1
                // 'Item[@type='Part'][@id='A']/Relationships/Item[@type='Part BOM'][@id='B']'.
                if (string.Equals(startsNestedRow, "1", StringComparison.Ordinal))
                {
                    depth = depth + 1;
                    string strDep = depth.ToString(CultureInfo.InvariantCulture), strPrevDep = (depth - 1).ToString(CultureInfo.InvariantCulture);
                    var idVar = "id" + strDep;
                    var nodeVar = "pNd" + strDep;
                    var prevIdVar = "id" + strPrevDep;
                    var prevNodeVar = "pNd" + strPrevDep;
                    var pathVar = "t" + strDep;
                    if (colInd > 0)
                    {
                        out2.Append("</Item>");
                    }
                    out2.Append("<xsl:for-each select=\"");
                    out2.Append(BaseXml.Escape4XML(xpath));
                    out2.Append("[not(ancestor-or-self::Item[@action='delete' or @action='purge'])]");
                    out2.Append("\"><xsl:variable name='");
                    out2.Append(pathVar);
                    out2.Append("'><xsl:call-template name='calcXPath'><xsl:with-param name='targetNd' select='$");
                    out2.Append(prevNodeVar);
                    out2.Append("'/><xsl:with-param name='currentNd' select='.'/></xsl:call-template></xsl:variable><xsl:variable name='");
                    out2.Append(nodeVar);
                    out2.Append("' select='.'/><xsl:variable name='");
                    out2.Append(idVar);
                    out2.Append("'><xsl:value-of select='$");
                    out2.Append(prevIdVar);
                    out2.Append("'/><xsl:value-of select='$");
                    out2.Append(pathVar);
                    out2.Append("'/></xsl:variable><Item><xsl:attribute name='id'><xsl:value-of select='$");
                    out2.Append(idVar);
                    out2.Append("'/></xsl:attribute>");
                    if (colInd > 0)
                    {
                        out2.Append("<xsl:attribute name='pid'><xsl:value-of select='$");
                        out2.Append(prevIdVar);
                        out2.Append("'/></xsl:attribute>");
                    }
                    xpath = ".";
                }

                var fullXPath = BaseXml.Escape4XML(xpath);
                // Each cell reads its property below the current row node into ttN; the multi
                // kinds also skip deleted or purged items.
                var fullPath = xpath + "/" + propertyName;
                PropertyInfo prop = null;
                var propDataType = InnovatorDataType.undefined;
                if (string.Equals(dataType, "default", StringComparison.Ordinal))
                {
                    prop = props[colInd];
                    if (prop != null)
                    {
                        propDataType = prop.DataType;
                    }
                }
                out2.Append("<xsl:variable name='");
                out2.Append(tmpVal);
                out2.Append("' select=\"");
                out2.Append(BaseXml.Escape4XML(fullPath));
                if (string.Equals(dataType, "bound_multi", StringComparison.Ordinal) || string.Equals(dataType, "unbound_multi", StringComparison.Ordinal))
                {
                    out2.Append("[not(ancestor-or-self::Item[@action='delete' or @action='purge'])]");
                }
                out2.Append("\"/><prop>");
                //Output column item CSS
                out2.Append("<xsl:variable name=\"item-CSS\"> <itemcss_placeholder xpath=\"" + fullXPath + "\"/></xsl:variable>");
                // When the item CSS text contains '.' plus the property name, a placeholder for
                // that property is emitted. The css attribute then takes the value of
                // $<property>CSS without its first and last characters.
                out2.Append("<xsl:if test=\"contains(string($item-CSS), '." + propertyName + "')\"><propcss_placeholder name=\"" + propertyName + "\"/><xsl:attribute name=\"css\"><xsl:value-of select=\"substring($" + propertyName + "CSS, 2, string-length($" + propertyName + "CSS) - 2)\" /></xsl:attribute></xsl:if>");
                // Only 'default' boolean columns skip the null and multi-node checks, so a missing
                // boolean still renders an unchecked box.
                bool hasSimpleData = (!string.Equals(dataType, "default", StringComparison.Ordinal) || (propDataType != InnovatorDataType.boolean_));

                if (hasSimpleData)
                {
                    // No node marks the cell is_null. For the multi kinds, several nodes are
                    // joined with line-feed character references, while other kinds output an
                    // error text. A single node falls through to the per-type output.
                    out2.Append("<xsl:choose><xsl:when test='not($");
                    out2.Append(tmpVal);
                    out2.Append(")'><xsl:attribute name='is_null'>true</xsl:attribute></xsl:when><xsl:when test='count($");
                    out2.Append(tmpVal);
                    out2.Append(") &gt; 1'>");
                    if (string.Equals(dataType, "bound_multi", StringComparison.Ordinal) || string.Equals(dataType, "unbound_multi", StringComparison.Ordinal))
                    {
                        out2.Append("<xsl:for-each select='$");
                        out2.Append(tmpVal);
                        out2.Append("'><xsl:if test='position() != 1'><xsl:text disable-output-escaping='yes'>&amp;</xsl:text>#xA;</xsl:if><xsl:value-of select='.' /></xsl:for-each>");
                    }
                    else
                    {
                        out2.Append("More than one node found-definition invalid");
                    }

                    out2.Append("</xsl:when><xsl:otherwise>");
                }

                // regular item types
                if (string.Equals(dataType, "default", StringComparison.Ordinal))
                {
                    if (propDataType == InnovatorDataType.boolean_)
                    {
                        // Booleans emit escaped checkbox markup as text, with the state taken from
                        // the value or 0; federated ones add disabled.
                        out2.Append("&lt;checkbox state=\"<xsl:choose><xsl:when test='$");
                        out2.Append(tmpVal);
                        out2.Append("'><xsl:value-of select='$");
                        out2.Append(tmpVal);
                        out2.Append("'/></xsl:when><xsl:otherwise>0</xsl:otherwise></xsl:choose>\"");
                        if (prop.IsFederated)
                        {
                            out2.Append("disabled");
                        }
                        out2.Append("/&gt;");
                    }
                    else if (propDataType == InnovatorDataType.image_)
                    {
                        // Images emit escaped img markup with the value as its source.
                        out2.Append("&lt;img src=\"<xsl:value-of select='$");
                        out2.Append(tmpVal);
                        out2.Append("'/>\"/&gt;");
                    }
                    else if (propDataType == InnovatorDataType.item_)
                    {
                        // Item references get a link attribute naming the referenced type and id,
                        // unless either form is marked discover_only. The id is the plain text or
                        // the nested Item's id, so a value X1 of a Part property gives
                        // 'Part','X1'. The text shown is the keyed_name attribute.
                        var refItemType = _cacheItemType.GetItemType(CriteriaType.Id, prop.DataSource);
                        fullXPath = BaseXml.Escape4XML(fullPath);
                        out2.Append("<xsl:if test=\"not(" + fullXPath + "/@discover_only='1' or " + fullXPath + "/Item/@discover_only='1')\">\n");
                        out2.Append("  <xsl:attribute name=\"link\">\n");
                        out2.Append("    <xsl:if test=\"not(" + fullXPath + "/Item) and " + fullXPath + "!=''\">\n");
                        out2.Append("      <xsl:text>'</xsl:text>\n");
                        out2.Append("      <xsl:value-of select=\"'" + refItemType.Name + "'\"/>\n");
                        out2.Append("      <xsl:text>','</xsl:text>\n");
                        out2.Append("      <xsl:value-of select=\"" + fullXPath + "\"/>\n");
                        out2.Append("      <xsl:text>'</xsl:text>\n");
                        out2.Append("    </xsl:if>\n");
                        out2.Append("    <xsl:if test=\"" + fullXPath + "/Item\">\n");
                        out2.Append("      <xsl:text>'</xsl:text>\n");
                        out2.Append("      <xsl:value-of select=\"'" + refItemType.Name + "'\"/>\n");
                        out2.Append("      <xsl:text>','</xsl:text>\n");
                        out2.Append("      <xsl:value-of select=\"" + fullXPath + "/Item/@id\"/>\n");
                        out2.Append("      <xsl:text>'</xsl:text>\n");
                        out2.Append("    </xsl:if>\n");
                        out2.Append("  </xsl:attribute>\n");
                        out2.Append("</xsl:if>");
                        out2.Append("<xsl:value-of select='$");
                        out2.Append(tmpVal);
                        out2.Append("/@keyed_name'/>");
                    }
                    else if (propDataType == InnovatorDataType.md5_)
                    {
                        // md5 values are never shown; the cell text is three asterisks.
                        out2.Append("***");
                    }
                    else if (propDataType == InnovatorDataType.color_list_ || propDataType == InnovatorDataType.color_)
                    {
                        // Colors fill the bgColor attribute and also show the value as text.
                        out2.Append("<xsl:attribute name='bgColor'><xsl:value-of select='$");
                        out2.Append(tmpVal);
                        out2.Append("'/></xsl:attribute>");
                        out2.Append("<xsl:value-of select='$");
                        out2.Append(tmpVal);
                        out2.Append("'/>");
                    }
                    else
                    {
                        out2.Append("<xsl:value-of select='$");
                        out2.Append(tmpVal);
                        out2.Append("'/>");
                    }
                }
                else
                {
                    out2.Append("<xsl:value-of select='$");
                    out2.Append(tmpVal);
                    out2.Append("'/>");
                }

                if (hasSimpleData)
                {
                    // close the <xsl:choose> opened above
                    out2.Append("</xsl:otherwise></xsl:choose>");
                }
                out2.Append("</prop>");
            }

            // Closes the last row Item, then each nested for-each, then the root for-each and the
            // template.
            out2.Append("</Item>");
            // close the for-each blocks opened by nested rows
            for (var d = 0; d < depth; d++)
            {
                out2.Append("</xsl:for-each>");
            }
            out2.Append("</xsl:for-each></xsl:template></xsl:stylesheet></xslt>");
            // prepare column descriptions
            out2.Append("<columns>");
            // One column element is written per column, always with its full xpath. Columns with a
            // resolved property also get the data type, data source and referenced type name,
            // pattern, required flag, stored length, default value, name and source item type
            // name.
            for (var colInd = 0; colInd < numColumns; ++colInd)
            {
                var prop = props[colInd];
                out2.Append("<column xpath='");
                out2.Append(BaseXml.Escape4XML(xpaths[colInd]));
                out2.Append("' ");
                if (prop != null)
                {
                    var _propDataType = prop.DataType;
                    if (_propDataType != InnovatorDataType.undefined)
                    {
                        out2.Append("data_type='");
                        out2.Append(DataTypesConverter.InnDataTypesToString(_propDataType));
                        out2.Append("' ");
                    }
                    var propDataSource = prop.DataSource;
                    if (!string.IsNullOrEmpty(propDataSource))
                    {
                        out2.Append("data_source='");
                        out2.Append(propDataSource);
                        out2.Append("' ");
                        if (_propDataType == InnovatorDataType.item_)
                        {
                            var ItemType = _cacheItemType.TryGetItemType(CriteriaType.Id, propDataSource);
                            if (ItemType != null)
                            {
                                out2.Append("type='");
                                out2.Append(ItemType.Name);
                                out2.Append("' ");
                            }
                        }
                    }
                    propDataSource = prop.Pattern;
                    if (!string.IsNullOrEmpty(prop.Pattern))
                    {
                        out2.Append("pattern='");
                        out2.Append(propDataSource);
                        out2.Append("' ");
                    }
                    out2.Append("is_required='");
                    if (prop.IsRequired)
                    {
                        out2.Append('1');
                    }
                    else
                    {
                        out2.Append('0');
                    }
                    out2.Append("' ");
                    if (prop.StoredLength.HasValue)
                    {
                        propDataSource = prop.StoredLength.Value.ToString(CultureInfo.InvariantCulture);
                        out2.Append("stored_length='");
                        out2.Append(propDataSource);
                        out2.Append("' ");
                    }
                    if (!string.IsNullOrEmpty(prop.DefaultValue))
                    {
                        out2.Append("default_value='");
                        out2.Append(BaseXml.Escape4XML(prop.DefaultValue));
                        out2.Append("' ");
                    }
                    propDataSource = prop.Name;
                    if (!string.IsNullOrEmpty(propDataSource))
                    {
                        out2.Append("name='");
                        out2.Append(BaseXml.Escape4XML(propDataSource));
                        out2.Append("' ");
                    }
                    propDataSource = prop.SourceId;
                    if (!string.IsNullOrEmpty(propDataSource))
                    {
                        var sourceItemType = _cacheItemType.TryGetItemType(CriteriaType.Id, propDataSource);
                        if (sourceItemType != null)
                        {
                            out2.Append("source_it_name='");
                            out2.Append(BaseXml.Escape4XML(sourceItemType.Name));
                            out2.Append("' ");
                        }
                    }
                }
                out2.Append("/>");
            }
            out2.Append("</columns>");
            out2.Append("<lists>");
            out2.Append(listsXmls);
            out2.Append("</lists>");
            // The assembled text is parsed into the borders' container, so all fragments above
            // must together form well-formed XML.
            XmlHelper.SetInnerXml(Soap.MakeBordersImplementation(outDom), out2.ToString());
        }

        /// <summary>
        /// Writes one list two ways: a List Item element with its value relationships into
        /// ListsXML, and listitem entries into Lists for the column's combo. Filter lists read
        /// FilterValue relationships and include filter in the select. A list that cannot be found
        /// writes nothing, so the caller's list element stays empty.
        /// </summary>
        private void AppendListValues(StringBuilder Lists, StringBuilder ListsXML, PropertyInfo Prop)
        {
            var list = _cacheList.GetList(Prop.DataSource, CriteriaType.Id);
            if (list == null)
            {
                return;
            }
            XmlElement[] listItemsElements;
            if (Prop.DataType == InnovatorDataType.filter_list_)
            {
                listItemsElements = list.GetRelationships(ListInfo.TypeOfRelationship.FilterValue, "sort_order,value,label,filter", _getItem);
            }
            else
            {
                listItemsElements = list.GetRelationships(ListInfo.TypeOfRelationship.Value, "sort_order,value,label", _getItem);
            }
            ListsXML.Append("<Item type='List' id='");
            ListsXML.Append(Prop.DataSource);
            ListsXML.Append('\'');
            ListsXML.Append("><Relationships>");
            foreach (var nd in listItemsElements)
            {
                ListsXML.Append(nd.OuterXml);
            }
            ListsXML.Append("</Relationships></Item>");
            // Every list except a multi-value one starts with an empty choice, as in
            // GenerateParametersGrid.
            if (Prop.DataType != InnovatorDataType.mv_list_)
            {
                Lists.Append("<listitem value='' label=''/>");
            }
            foreach (var nd in listItemsElements)
            {
                // Values and labels are escaped for the double-quoted attributes; a missing label
                // shows the value.
                var value = BaseXml.GetNodeElement(nd, "value");
                var lbl = BaseXml.GetNodeElement(nd, "label");
                if (string.IsNullOrEmpty(lbl))
                {
                    lbl = value;
                }
                Lists.Append("<listitem value=\"");
                Lists.Append(BaseXml.Escape4XML(value));
                Lists.Append("\" label=\"");
                Lists.Append(BaseXml.Escape4XML(lbl));
                Lists.Append("\"/>");
            }
        }
    }

}
