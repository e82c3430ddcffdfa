/*
 * Loads a list and its values from the database into a cacheable object and renders them as XML.
 * Create reads the LIST row, then fills one array with the list's filter values followed by its
 * plain values. ToXml and GetGuidsItemDependsOn both read that array; the latter gives the cache
 * the ids whose change should drop the entry. GetRelationships fetches the value items once per
 * type through an IGetItem, keeps them in fields that serialization skips, and hands out deep
 * copies on every call. The nested MVListInfo uses those items to turn a comma-delimited stored
 * string into value items, and to turn posted value items back into such a string.
 */
namespace Aras.Server.Core {
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Text;
    using System.Xml;
    using System.Globalization;
    using System.Collections;
    using System.Net.Sockets;
    using Aras.IOME;
    using Aras.Server.Core.Abstractions.Internal;
    using Microsoft.Data.SqlClient;

    [Serializable]
    public class ListInfo : ICacheable {
        internal string Id { get; private set; }
        internal string KeyedName { get; private set; }
        private string _name;

        /// <summary>
        /// One row of FILTER_VALUE or VALUE. The filter column is read only for filter-value rows,
        /// so for plain values _filter stays null.
        /// </summary>
        [Serializable]
        internal class value {
            internal value(IInnovatorDataSet rs, bool writeFilter) {
                Id = rs.GetValue<string>("id");
                Value = rs.GetValue<string>("value");
                Label = rs.GetValue<string>("label");

                if (writeFilter) {
                    _filter = rs.GetValue<string>("filter");
                }

                // The null-conditional call means a null result from the indexer gives a null sort
                // order rather than an exception.
                _sortOrder = rs["sort_order", null]?.ToString();
            }

            internal string Id { get; }
            internal string Value { get; }
            internal string Label { get; }
            internal XmlElement ToXml(XmlDocument doc) {
                XmlElement el = doc.CreateElement("Value");
                el.SetAttribute("id", Id);
                el.SetAttribute("value", Value);
                el.SetAttribute("label", Label);
                el.SetAttribute("filter", _filter);
                el.SetAttribute("sort_order", _sortOrder);
                return el;
            }

            private readonly string _filter;
            private readonly string _sortOrder;
        }

        /// <summary>
        /// Starts with an empty array so that ToXml and GetGuidsItemDependsOn work for a list
        /// without values. Array.Resize in Create can also grow this array when the filter-value
        /// query returns no rows.
        /// </summary>
        private ListInfo() {
            value[] ar = new value[0];
            _valueArr = ar;
        }

        private value[] _valueArr;
        internal value[] ValueArr {
            get {
                return _valueArr;
            }
        }

        /// <summary>
        /// These item caches are not serialized, so a deserialized instance fetches them again on
        /// its first GetRelationships call for each type.
        /// </summary>
        [NonSerialized()]
        private XmlElement[] _valueItems;

        [NonSerialized()]
        private XmlElement[] _filterValueItems;

        [field: NonSerialized()]
        internal MVListInfo MVList { get; private set; }

        internal static CacheItemTypeRegion GetItemTypeDependencies() {
            return new CacheItemTypeRegion(new[] { "Value", "Filter Value", "List" });
        }

        /// <summary>
        /// The key is GetList, the criteria and then "id" or "name". The same list looked up by id
        /// and by name is therefore cached under two keys; for example, GetKey("X",
        /// CriteriaType.Name) gives GetList, X, name.
        /// </summary>
        internal static ArrayList GetKey(string id, CriteriaType accessType) {
            ArrayList al = new ArrayList(4);
            al.Add("GetList");
            al.Add(id);
            al.Add(accessType == CriteriaType.Id ? "id" : "name");
            return al;
        }

        internal static ListInfo GetInstance(string criteria, CriteriaType criteriaType, IInnovatorDatabase connection, ISessionI18nContext sessionI18NContext) {
            return Create(criteria, criteriaType, connection, sessionI18NContext);
        }

        /// <summary>
        /// Throws ArgumentException when an id or name lookup matches no LIST row. Otherwise it
        /// takes id, name and keyed_name from the current row, with a null keyed name becoming
        /// empty, and then loads the values.
        /// </summary>
        internal static ListInfo Create(string criteria, CriteriaType criteriaType, IInnovatorDatabase connection, ISessionI18nContext sessionI18NContext) {
            string commandText = "SELECT id, name, keyed_name FROM [LIST]" + connection.GetIsolationLevelSqlHintsForCacheQueries();

            string whereClause = string.Empty;
            InnovatorDBCommandParameterCollection oParams = new InnovatorDBCommandParameterCollection();
            // Both criteria use the parameter name @id: an id is bound as an item id, and a name
            // is bound as a string and matched against the name column.
            if (criteriaType == CriteriaType.Id) {
                whereClause = " WHERE id=@id ";
                oParams.Add("@id", InnovatorDataType.item_, criteria);
            } else if (criteriaType == CriteriaType.Name) {
                whereClause = " WHERE name=@id ";
                oParams.Add("@id", InnovatorDataType.string_, criteria);
            }

            commandText += whereClause;

            IInnovatorDataSet rs = connection.ExecuteSelectCommand(commandText, oParams);

            if (rs.Eof) {
                if (criteriaType == CriteriaType.Id) {
                    throw new ArgumentException("No Lists found with id = " + criteria);
                } else if (criteriaType == CriteriaType.Name) {
                    throw new ArgumentException("No Lists found with name = " + criteria);
                }
            }

            ListInfo ret = new ListInfo();
            ret.Id = rs.GetValue<string>("id");
            ret._name = rs.GetValue<string>("name");
            ret.KeyedName = rs.GetValue<string>("keyed_name") ?? string.Empty;
            // MVList keeps a reference back to this instance so that it can call GetRelationships
            // on it.
            ret.MVList = new MVListInfo(ret);

            // The value queries key on source_id, so the list's id read above is bound as an id,
            // whether the list was looked up by id or by name.
            oParams.Clear();
            oParams.Add("@id", InnovatorDataType.item_, ret.Id);


            // Builds the text "function(real label column, default label column)". The function
            // name comes from connection.sqlNull() and both column names come from the session's
            // I18N context; both value queries below select this expression as the label.
            var realLabel = connection.QuoteName(I18NHelperStatic.GetRealColumnNm("label", sessionI18NContext));
            var defaultLabel = connection.QuoteName(I18NHelperStatic.GetDefaultColumnNm("label", sessionI18NContext));

            var labelSelector = string.Format(CultureInfo.InvariantCulture, "{0}({1}, {2})",
                connection.sqlNull(), realLabel, defaultLabel
            );
            // Rows are ordered by sort_order and then by label within each table; the array ends
            // up with all filter values first and then all plain values.
            commandText = " SELECT [id], [value], " + labelSelector + " AS [label], [filter], [sort_order] "
                + " FROM [FILTER_VALUE]" + connection.GetIsolationLevelSqlHintsForCacheQueries()
                + " WHERE [source_id] = @id "
                + " ORDER BY [sort_order], [label]";

            rs = connection.ExecuteSelectCommand(commandText, oParams);

            // Allocates exactly one slot per filter-value row. With zero rows, the empty array
            // from the constructor is kept.
            if (rs.RowsNumber > 0) {
                ret._valueArr = new value[rs.RowsNumber];
            }

            // valueIndex carries over into the second loop, so VALUE rows land after FILTER_VALUE
            // rows. For example, 2 filter rows fill slots 0–1, then the array is resized from 2 to
            // 5 and 3 value rows fill slots 2–4.
            int valueIndex = 0;
            while (!rs.Eof) {
                ret._valueArr[valueIndex] = new value(rs, true);
                rs.MoveNext();
                valueIndex++;
            }

            commandText = " SELECT [id], [value], " + labelSelector + " AS [label], [sort_order] "
                + " FROM [VALUE]" + connection.GetIsolationLevelSqlHintsForCacheQueries()
                + " WHERE [source_id] = @id "
                + " ORDER BY [sort_order], [label]";

            rs = connection.ExecuteSelectCommand(commandText, oParams);

            if (rs.RowsNumber > 0) {
                Array.Resize<value>(ref ret._valueArr, ret._valueArr.Length + rs.RowsNumber);
            }

            while (!rs.Eof) {
                ret._valueArr[valueIndex] = new value(rs, false);
                rs.MoveNext();
                valueIndex++;
            }

            return ret;
        }

        /// <summary>
        /// Produces an Item element with id and name, holding one Value child per array entry in
        /// array order; null entries are skipped.
        /// </summary>
        internal XmlElement ToXml(XmlDocument doc) {
            var listElement = doc.CreateElement("Item");
            listElement.SetAttribute("id", Id);
            listElement.SetAttribute("name", _name);
            foreach (value val in _valueArr) {
                if (val != null) {
                    listElement.AppendChild(val.ToXml(doc));
                }
            }
            return listElement;
        }

        /// <summary>
        /// The list id comes first, followed by each value id in array order; for example, 3 values
        /// give [listId, v1, v2, v3].
        /// </summary>
        public string[] GetGuidsItemDependsOn() {
            string[] dependencyGuids = new string[_valueArr.Length + 1];
            dependencyGuids[0] = Id;
            for (int i = 0; i < _valueArr.Length; i++) {
                dependencyGuids[i + 1] = _valueArr[i].Id;
            }
            return dependencyGuids;
        }

        internal enum TypeOfRelationship { Value, FilterValue }

        /// <summary>
        /// Returns copies of the Value or Filter Value items whose source_id is this list. The
        /// items are trimmed to props2Select unless it is empty or "*".
        /// </summary>
        internal XmlElement[] GetRelationships(TypeOfRelationship type
            , string props2Select, IGetItem getItem) {
            string relTypeName = "Value";
            XmlElement[] valuesItems = _valueItems;
            if (type == TypeOfRelationship.FilterValue) {
                relTypeName = "Filter Value";
                valuesItems = _filterValueItems;
            }
            // On the first call for a type, this runs an AML get and throws
            // InnovatorServerException on a non-zero fault. It then keeps the Item elements found
            // under the first child of the SOAP Body, whether or not the envelope uses the SOAP
            // namespace.
            if (valuesItems == null) {
                var queryDoc = BaseXml.CreateNewXMLDocument();
                var responseDoc = BaseXml.CreateNewXMLDocument();
                queryDoc.LoadXml("<Item type='" + relTypeName + "' action='get'>" +
                     "<source_id>" + Id + "</source_id></Item>");
                getItem.GetItem(queryDoc, responseDoc);

                if (Soap.HasNonZeroFault(responseDoc)) {
                    throw new InnovatorServerException(responseDoc);
                }

                XmlNodeList respItems = responseDoc.SelectNodes(
                            "/*[local-name()='Envelope' " +
                                "and (namespace-uri()='http://schemas.xmlsoap.org/soap/envelope/' or namespace-uri()='')]" +
                            "/*[local-name()='Body' " +
                                "and (namespace-uri()='http://schemas.xmlsoap.org/soap/envelope/' or namespace-uri()='')]" +
                            "/*/Item");
                if (type == TypeOfRelationship.Value) {
                    _valueItems = new XmlElement[respItems.Count];
                    valuesItems = _valueItems;
                } else if (type == TypeOfRelationship.FilterValue) {
                    _filterValueItems = new XmlElement[respItems.Count];
                    valuesItems = _filterValueItems;
                }
                for (int i = 0; i < respItems.Count; i++) {
                    valuesItems[i] = (XmlElement)respItems[i];
                }
            }

            // Deep clones let callers edit or remove children without changing the cached elements
            // that later calls also use.
            XmlElement[] valuesItemsClone = new XmlElement[valuesItems.Length];
            for (int i = 0; i < valuesItems.Length; i++) {

                valuesItemsClone[i] = (XmlElement)valuesItems[i].CloneNode(true);
            }

            // props2Select is split on commas, and each part is compared exactly with the child
            // element names. For example, "value,label" keeps the value and label children and
            // removes the rest, while "value, label" keeps only value because " label" matches no
            // name.
            if (valuesItemsClone.Length > 0 && !string.IsNullOrEmpty(props2Select)
                        && !string.Equals(props2Select, "*", StringComparison.Ordinal)) {
                string[] props = props2Select.Split(",".ToCharArray());
                for (int j = 0; j < valuesItemsClone.Length; j++) {
                    XmlElement item = valuesItemsClone[j];
                    foreach (XmlNode child in item.SelectNodes("*")) {
                        bool isCorresponded = false;
                        for (int i = 0; i < props.Length; i++) {
                            if (props[i] == child.Name) {
                                isCorresponded = true;
                                break;
                            }
                        }
                        if (!isCorresponded) {
                            item.RemoveChild(child);
                        }
                    }
                }
            }
            return valuesItemsClone;
        }

        /// <summary>
        /// Converts between the delimited string stored for a multi-value list property and the
        /// Value items of the owning list.
        /// </summary>
        internal class MVListInfo {
            internal MVListInfo(ListInfo baseList) {
                this._baseList = baseList ?? throw new System.ArgumentNullException("baseList");
            }

            private readonly ListInfo _baseList;

            /// <summary>
            /// _cachedValues[j] holds the value text of the j-th Value item. Later GetRelationships
            /// calls clone the same cached array in the same order, so index j selects the matching
            /// item there too.
            /// </summary>
            private string[] _cachedValues;

            /// <summary>
            /// For each entry parsed from valFromDB, returns a copy of the first Value item with
            /// equal value text, trimmed to propSubSelect. When no item matches, it returns a
            /// made-up item marked is_faked='1', whose value and label are the entry itself and
            /// whose id comes from guid.NewId(). For example, "a,x" where only "a" exists gives the
            /// "a" item, then a faked "x" item.
            /// </summary>
            internal XmlNode[] ConvertToXmlNodes(string valFromDB, string propSubSelect, IGetItem getItem, IGuidModule guid) {
                if (_cachedValues == null) {
                    var vals = _baseList.GetRelationships(TypeOfRelationship.Value, string.Empty, getItem);
                    var cachedValues = new string[vals.Length];
                    for (int i = 0; i < vals.Length; i++) {
                        cachedValues[i] = BaseXml.GetNodeElement(vals[i], "value");
                    }
                    // Set only when filled, so a read running at once never sees empty entries.
                    _cachedValues = cachedValues;
                }

                var valuesXml = new List<XmlNode>();
                var valuesFromDB = VerifyAndParseDelimitedStr(valFromDB);
                XmlDocument newDoc = null;

                var valsWithSelectedProperties = _baseList.GetRelationships(TypeOfRelationship.Value, propSubSelect, getItem);
                for (int i = 0; i < valuesFromDB.Length; i++) {
                    bool isValueFromDBCorrespondValue = false;
                    for (int j = 0; j < _cachedValues.Length; j++) {
                        if (valuesFromDB[i] == _cachedValues[j]) {
                            isValueFromDBCorrespondValue = true;
                            valuesXml.Add(valsWithSelectedProperties[j].CloneNode(true));
                            break;
                        }
                    }

                    if (!isValueFromDBCorrespondValue) {
                        // The faked-item template is parsed once per call and cloned for each
                        // unmatched entry.
                        if (newDoc == null) {
                            newDoc = BaseXml.CreateNewXMLDocument();
                            newDoc.LoadXml("<Item type='Value' is_faked='1'><label/><value/></Item>");
                        }
                        var fakedVal = (XmlElement)newDoc.DocumentElement.CloneNode(true);
                        fakedVal.SelectSingleNode("value").InnerText = valuesFromDB[i];
                        fakedVal.SelectSingleNode("label").InnerText = valuesFromDB[i];
                        fakedVal.SetAttribute("id", guid.NewId());
                        valuesXml.Add(fakedVal);
                    }
                }

                return valuesXml.ToArray();
            }

            /// <summary>
            /// Accepts two input shapes. Child elements must have an action that is empty, "get" or
            /// "skip"; any other action throws. When no child has "get", the children are read
            /// directly. When at least one child has "get", every child is sent: "get" children go
            /// to getItem and all others go to skipItem, and the returned items are gathered.
            /// Without children, the inner text is used as is.
            /// </summary>
            internal string ConvertToSaveInDB(XmlElement propNd, IGetItem getItem, ISkipItemModule skipItem) {
                string valueForDB;
                XmlNodeList valueNds = propNd.SelectNodes("*");
                if (valueNds.Count > 0) {
                    bool isContainItemsToGet = false;
                    foreach (XmlElement iterValueNd in valueNds) {
                        string action = iterValueNd.GetAttribute("action");
                        if (!string.IsNullOrEmpty(action) && !string.Equals(action, "get", StringComparison.Ordinal) && !string.Equals(action, "skip", StringComparison.Ordinal)) {
                            throw new ArgumentOutOfRangeException("propNd", "action attribute must be empty or 'get' or 'skip'");
                        }
                        if (string.Equals(action, "get", StringComparison.Ordinal)) {
                            isContainItemsToGet = true;
                        }
                    }

                    if (isContainItemsToGet) {
                        XmlDocument resultDoc = BaseXml.CreateNewXMLDocument();
                        XmlElement resultItem = Soap.MakeBordersImplementation(resultDoc);

                        foreach (XmlElement reqDbValue in valueNds) {
                            var reqDoc = BaseXml.CreateNewXMLDocument();
                            var respDoc = BaseXml.CreateNewXMLDocument();

                            reqDoc.AppendChild(reqDoc.ImportNode(reqDbValue, true));
                            string action = reqDbValue.GetAttribute("action");
                            if (action == "get") {
                                getItem.GetItem(reqDoc, respDoc);
                            } else {
                                skipItem.SkipItem(reqDoc, respDoc);
                            }

                            // A non-zero fault throws. Any other fault ends the loop, and the
                            // items gathered so far are kept.
                            if (Soap.HasAnyFault(respDoc)) {
                                if (Soap.HasNonZeroFault(respDoc)) {
                                    throw new InnovatorServerException(respDoc);
                                } else {
                                    break;
                                }
                            }

                            XmlNodeList ndDBValueItems = respDoc.SelectNodes(
                                        "/*[local-name()='Envelope' " +
                                            "and (namespace-uri()='" + Soap.SoapEnvUri + "' or namespace-uri()='')]" +
                                        "/*[local-name()='Body' " +
                                            "and (namespace-uri()='" + Soap.SoapEnvUri + "' or namespace-uri()='')]" +
                                        "/Result/Item");
                            // When the response holds no Result items, its own top-level items are
                            // taken.
                            if (ndDBValueItems.Count == 0) {
                                // Item elements nested inside another Item are excluded by this
                                // query.
                                ndDBValueItems = respDoc.SelectNodes("//Item[not(ancestor::node()[local-name()='Item'])]");
                            }

                            foreach (XmlElement respDBValueItem in ndDBValueItems) {
                                resultItem.AppendChild(resultDoc.ImportNode(respDBValueItem, true));
                            }
                        }

                        // propNd becomes the parent of the first Item in the result, or an empty
                        // element, which yields "" when nothing came back.
                        var valuesNd = resultDoc.SelectSingleNode("//Item");
                        if (valuesNd != null) {
                            propNd = (XmlElement)valuesNd.ParentNode;
                        } else {
                            propNd = resultDoc.CreateElement("empty");
                        }
                    }

                    // Each call has its own StringBuilder, as the cached list serves every request.
                    var sb = new StringBuilder();
                    // Joins the non-empty value texts with commas and puts a backslash before each
                    // comma inside a value. For example, "a" and "b,c" give "a,b\,c", which
                    // VerifyAndParseDelimitedStr parses back into "a" and "b,c".
                    foreach (XmlElement value in propNd.ChildNodes) {
                        var valNode = value.SelectSingleNode("value");
                        if (valNode != null) {
                            string val = valNode.InnerText;
                            if (!string.IsNullOrEmpty(val)) {
                                if (sb.Length > 0) {
                                    sb.Append(DelimiterChar);
                                }
                                sb.Append(val.Replace(Delimiter, EscapeString + Delimiter));
                            }
                        }
                    }
                    valueForDB = sb.ToString();
                } else {
                    // The text is returned unchanged, or null when it is empty. Text with an empty
                    // segment, such as "a,,b", throws from the parse.
                    valueForDB = propNd.InnerText;
                    if (VerifyAndParseDelimitedStr(valueForDB).Length == 0) {
                        valueForDB = null;
                    }
                }
                return valueForDB;
            }

            /// <summary>
            /// The writer in ConvertToSaveInDB and the parser below share this delimiter and
            /// escape.
            /// </summary>
            private const string Delimiter = ",";

            private const char DelimiterChar = ',';

            private const string EscapeString = "\\";

            /// <summary>
            /// Returns an empty array for null or empty input; otherwise it splits on unescaped
            /// commas.
            /// </summary>
            private static string[] VerifyAndParseDelimitedStr(string str) {
                if (string.IsNullOrEmpty(str)) {
                    return Array.Empty<string>();
                }

                // "$" is a temporary marker. A literal "$" is first rewritten as "\$" so it
                // survives, then "\," becomes "$$" before the split. Example: "a\,b,c$" becomes
                // "a\,b,c\$", then "a$$b,c\$", splits into "a$$b" and "c\$", and is restored to
                // "a,b" and "c$".
                string trashDelimiter = "$";
                if (string.Equals(trashDelimiter, EscapeString, StringComparison.Ordinal)) {
                    trashDelimiter = "#";
                }

                str = str.Replace(trashDelimiter, EscapeString + trashDelimiter);
                str = str.Replace(EscapeString + Delimiter, trashDelimiter + trashDelimiter);

                // Any empty segment throws, as with "a,", ",a" or "a,,b".
                string[] dParsedStrings = str.Split(DelimiterChar);
                for (int i = 0; i < dParsedStrings.Length; i++) {
                    if (string.IsNullOrEmpty(dParsedStrings[i])) {
                        throw new ArgumentOutOfRangeException("str", "empty values are not allowed for mv_list data type property");
                    }
                    dParsedStrings[i] = dParsedStrings[i].Replace(trashDelimiter + trashDelimiter, Delimiter).
                                                          Replace(EscapeString + trashDelimiter, trashDelimiter);
                }
                return dParsedStrings;
            }
        }
    }
}
