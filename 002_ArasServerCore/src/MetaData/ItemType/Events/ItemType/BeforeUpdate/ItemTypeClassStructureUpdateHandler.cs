/*
 * Keeps classification values consistent when an ItemType's class structure changes in an update.
 * The class structure is a tree of class elements with a name and an id. The constructor loads the
 * stored structure and the one sent in the request, and maps each class id to its '/'-joined name
 * path in both. It then records an entry for each id whose path changed, whose class gained
 * children, or that was removed. UpdateInstancesOfItem rewrites the classification column of the
 * instance table through a scratch column. UpdateClassification remaps the classification of
 * existing relationship items and puts them into the incoming request. Both work from the change
 * list built in the constructor, and both act only on entries whose old and new paths differ.
 */
using System.Text;
using System.Xml;
using System.Xml.XPath;
using Aras.Server.Core.Abstractions.Internal;
using Aras.VisualBasic.CompilerServices;

namespace Aras.Server.Core.MetaData.ItemType.Events.ItemType.BeforeUpdate
{
    internal class ItemTypeClassStructureUpdateHandler
    {
        private readonly XmlElement _item;
        private readonly XmlElement _dbItem;
        private readonly ItemTypeInfo _typeinfo;
        private readonly string _itemId;
        private readonly IGetItem _getItem;
        private readonly IDatabase _db;
        private readonly IErrorLookup _errorLookup;
        private readonly IGuidModule _guid;
        private readonly string _dbItemName;
        private readonly string _newItemName;
        /// <summary>
        /// Raw class_structure XML read from the database on first need, then reparsed into a fresh
        /// document on each later call. If the stored value is empty it stays empty, and the next
        /// call fetches it again.
        /// </summary>
        private string? _oldClassStructureXml;
        /// <summary>
        /// Holds the names of the class elements from the root down to the node GetXpathIdPairs is
        /// visiting. Each push is matched by a pop, so the stack is empty between calls.
        /// </summary>
        private readonly Stack<string> _getXpathIdPairs = new Stack<string>();
        /// <summary>
        /// Added to the instance table for the duration of UpdateInstancesOfItem and dropped at its
        /// end.
        /// </summary>
        private const string TempColumnName = "classification_tmp_column";
        private const int TempColumnLength = 512;
        /// <summary>
        /// Filled by the constructor and read by BuildSqlForUpdate, GetPathForUpdate and
        /// IsClassStructureChanged.
        /// </summary>
        private readonly List<ChangeStructure> _listOfChanges;

        internal ItemTypeClassStructureUpdateHandler(IGetItem getItem, IDatabase db, IGuidModule guid, IErrorLookup errorLookup, XmlElement item, ISessionI18nContext sessionI18NContext)
        {
            _getItem = getItem;
            _db = db;
            _errorLookup = errorLookup;
            _guid = guid;
            _item = item;
            _itemId = XmlItem.GetNotEmptyId(item, errorLookup);
            _dbItem = GetItemFromDB();
            _dbItemName = BaseXml.GetNodeElement(_dbItem, "name")!;
            _newItemName = BaseXml.GetNodeElement(item, "name");
            _typeinfo = ItemTypeInfoCreator.Create(_itemId, _db.InnDatabase, sessionI18NContext);
            if (_newItemName == null)
                _newItemName = _dbItemName;
            _listOfChanges = new List<ChangeStructure>();
            // A class_structure in the request wins. Without one, the stored structure is compared
            // with itself, which leaves the change list empty.
            string? newClassStructure = GetClassStructureFromItemOrFromDB();
            BuildListOfChanges(newClassStructure);
        }

        /// <summary>
        /// Builds a get request for this ItemType by id. Callers overwrite select or add attributes
        /// before sending it.
        /// </summary>
        private XmlDocument CreateBaseRequestForItemType()
        {
            var doc = BaseXml.CreateNewXMLDocument("<Item />");
            doc.DocumentElement!.SetAttribute("type", "ItemType");
            doc.DocumentElement.SetAttribute("id", _itemId);
            doc.DocumentElement.SetAttribute("select", "name,instance_data");
            doc.DocumentElement.SetAttribute("action", "get");
            return doc;
        }

        private XmlElement GetItemFromDB()
        {
            XmlDocument doc = CreateBaseRequestForItemType();
            XmlDocument outDom = BaseXml.CreateNewXMLDocument();

            _getItem.GetItem(doc, outDom);
            return Soap.GetNotNullRequestItem(outDom, _errorLookup);
        }

        /// <summary>
        /// Fills outDom with the relName relationships of this ItemType, selecting only the
        /// classification property. The OR element wraps a single not-equal condition.
        /// </summary>
        private void GetItemRelationshipsWithClassification(XmlDocument outDom, string relName, string classificationPropertyName)
        {
            XmlDocument doc = CreateBaseRequestForItemType();
            doc.DocumentElement!.SetAttribute("select", classificationPropertyName);
            var orConditionNode = doc.CreateElement("OR");

            // Only items with not empty classification property should be selected
            var notEmptyClassificationNode = doc.CreateElement(classificationPropertyName);
            notEmptyClassificationNode.SetAttribute("condition", "ne");
            orConditionNode.AppendChild(notEmptyClassificationNode);
            doc.DocumentElement.AppendChild(orConditionNode);

            doc.DocumentElement.SetAttribute("relName", relName);

            _getItem.GetItemRelationships(doc, outDom);
        }

        /// <summary>
        /// An empty new structure becomes a bare root with a fresh id, so every class of the stored
        /// structure is reported as Deleted.
        /// </summary>
        private XmlDocument GetNotNullClassStructure(string? classStructure)
        {
            var dom = BaseXml.CreateNewXMLDocument();
            if (string.IsNullOrEmpty(classStructure))
                classStructure = string.Format(System.Globalization.CultureInfo.InvariantCulture, "<class id='{0}'/>", _guid.NewId());
            dom.LoadXml(classStructure!);
            return dom;
        }

        /// <summary>
        /// Walks the tree depth first and maps each class id to its path of names, starting below
        /// the root. For &lt;class&gt;&lt;class name='A' id='1'&gt;&lt;class name='B'
        /// id='2'/&gt;&lt;/class&gt;&lt;/class&gt; it gives 1→"A" and 2→"A/B". The root, whose
        /// parent is the document, gets no entry. A repeated id makes Dictionary.Add throw.
        /// </summary>
        private Dictionary<string, string>? GetXpathIdPairs(XmlNode element, Dictionary<string, string>? result)
        {
            if (result == null)
                result = new Dictionary<string, string>();
            bool isClass = !element.ParentNode!.Equals(element.OwnerDocument);
            if (isClass)
            {
                _getXpathIdPairs.Push(element.Attributes!["name"]!.Value);
                // Stack.ToArray lists the innermost name first, so the loop below runs backwards
                // to join the names from root to leaf.
                string[] pathParts = _getXpathIdPairs.ToArray();
                string id = element.Attributes["id"]!.Value;
                var path = new StringBuilder();
                for (int i = pathParts.Length - 1; i >= 0; i--)
                {
                    if (i != pathParts.Length - 1)
                        path.Append('/');
                    path.Append(pathParts[i]);
                }
                result.Add(id, path.ToString());
            }
            for (int i = 0; i < element.ChildNodes.Count; i++)
            {
                GetXpathIdPairs(element.ChildNodes[i]!, result);
            }
            // Pops only what this call pushed, restoring the stack for the next sibling.
            if (isClass)
                _getXpathIdPairs.Pop();
            return result;
        }

        private XmlDocument? GetClassStructureFromDB()
        {
            if (string.IsNullOrEmpty(_oldClassStructureXml))
            {
                XmlDocument doc = CreateBaseRequestForItemType();
                XmlDocument outDom = BaseXml.CreateNewXMLDocument();
                doc.DocumentElement!.SetAttribute("select", "class_structure");
                _getItem.GetItem(doc, outDom);
                var result = Soap.GetNotNullRequestItem(outDom, _errorLookup);
                _oldClassStructureXml = BaseXml.GetNodeElement(result, "class_structure");
                if (string.IsNullOrEmpty(_oldClassStructureXml))
                    return null;
            }
            var dom = BaseXml.CreateNewXMLDocument();
            dom.LoadXml(_oldClassStructureXml!);
            return dom;
        }

        private static string BuildSqlForUpdate(string itemTableName, IList<ChangeStructure> listOfChanges, out InnovatorDBCommandParameterCollection pars)
        {
            pars = new InnovatorDBCommandParameterCollection();
            StringBuilder result = new StringBuilder();
            int counter = 0;
            foreach (var item in listOfChanges)
            {
                string? oldPath = item.OldPathList;
                string? newPath = item.NewPathList;
                if (oldPath != null && !string.Equals(oldPath, newPath, StringComparison.Ordinal))
                {
                    result.AppendFormat(
                        System.Globalization.CultureInfo.InvariantCulture,
                        "UPDATE {0} SET [{2}]=@new_cpath{1} WHERE [classification] LIKE @old_cpath{1};",
                        itemTableName, counter, TempColumnName
                    );
                    // The old path is used as a LIKE pattern with no wildcards, so it selects only
                    // rows whose classification equals that path.
                    string oldCpath = EscapeLikeParameter(oldPath);
                    pars.Add("@new_cpath" + counter, InnovatorDataType.string_, newPath);
                    pars.Add("@old_cpath" + counter, InnovatorDataType.string_, oldCpath);
                    counter++;
                }
            }
            return result.ToString();
        }

        /// <summary>
        /// Brackets each LIKE special character so it matches literally: "A_1%" becomes "A[_]1[%]".
        /// '[' must be replaced first; done later, it would re-escape the brackets the other two
        /// replacements add.
        /// </summary>
        private static string EscapeLikeParameter(string str)
        {
            return str.Replace("[", "[[]").Replace("_", "[_]").Replace("%", "[%]");
        }

        /// <summary>
        /// Only ids present in both trees are compared. Ids found only in the new tree (added
        /// classes) produce no entry. Ids found only in the stored tree become Deleted with a null
        /// new path. Nothing is recorded when no structure is stored.
        /// </summary>
        private void BuildListOfChanges(string? newClassStructure)
        {
            XmlDocument? oldCS = GetClassStructureFromDB();
            if (oldCS == null)
                return;
            Dictionary<string, string>? oldIdPathsPairs = GetXpathIdPairs(oldCS.DocumentElement!, null);
            XmlDocument newCS = GetNotNullClassStructure(newClassStructure);
            Dictionary<string, string>? newIdPathsPairs = GetXpathIdPairs(newCS.DocumentElement!, null);
            foreach (var item in newIdPathsPairs!)
            {
                if (oldIdPathsPairs!.TryGetValue(item.Key, out string? oldPath))
                {
                    string newPath = item.Value;

                    // Calculate the change type
                    ClassStructureChangeType changeType = GetClassStructureChangeType(oldCS, newCS, oldPath, newPath);

                    if (changeType != ClassStructureChangeType.NotChanged)
                        _listOfChanges!.Add(new ChangeStructure(oldPath, newPath, changeType));
                }
            }
            foreach (var item in oldIdPathsPairs!)
            {
                if (!newIdPathsPairs.TryGetValue(item.Key, out string? _))
                {
                    _listOfChanges.Add(new ChangeStructure(item.Value, null, ClassStructureChangeType.Deleted));
                }
            }
        }

        /// <summary>
        /// Each descendant has its own id, so renaming A to X yields the entries A→X and A/B→X/B,
        /// and rows at every level are matched. Rows no statement matches keep NULL in the scratch
        /// column and therefore keep their classification in the copy step. The method returns
        /// before touching the schema when no statement is produced.
        /// </summary>
        internal void UpdateInstancesOfItem()
        {
            string itemTableName = _db.InnDatabase.GetTableName(_typeinfo.InstanceData);
            string sql = BuildSqlForUpdate(itemTableName, _listOfChanges!, out InnovatorDBCommandParameterCollection? pars);
            if (string.IsNullOrEmpty(sql))
                return;
            var column = new InnovatorDBColumn(TempColumnName, InnovatorDataType.string_)
            {
                StoredLength = TempColumnLength,
                Nullable = true
            };

            _db.InnDatabase.AddColumn(_typeinfo.InstanceData, column);

            _db.InnDatabase.ExecuteSQL(sql, pars);

            string syncData = string.Format(System.Globalization.CultureInfo.InvariantCulture, "UPDATE {0} SET [classification] = [{1}] WHERE [{1}] IS NOT NULL", itemTableName, TempColumnName);

            InnovatorDBCommandParameterCollection? pars1 = null;
            _db.InnDatabase.ExecuteSQL(syncData, pars1);
            _db.InnDatabase.DropColumn(_typeinfo.InstanceData, TempColumnName);
        }

        private string? GetClassStructureFromItemOrFromDB()
        {
            var classStructure = BaseXml.GetNodeElement(_item, "class_structure");
            if (!string.IsNullOrEmpty(classStructure))
                return classStructure;
            XmlDocument? classStructureFromDB = GetClassStructureFromDB();
            if (classStructureFromDB == null || string.IsNullOrEmpty(classStructureFromDB.InnerXml))
                return null;
            return classStructureFromDB.OuterXml;
        }

        /// <summary>
        /// Returns the new path of the first change whose old path has exactly the segments of
        /// currPath. For example, "A/B" matches "A/B"→"A/C" and gives "A/C", while "A" does not
        /// match it. An empty result means leave the value as it is, including for deleted classes.
        /// </summary>
        private string GetPathForUpdate(string currPath)
        {
            string[] curPathPartsList = currPath.Split('/');
            foreach (ChangeStructure item in _listOfChanges)
            {
                if (item.OldPathList != null)
                {
                    string[] oldPathPartsList = item.OldPathList.Split('/');
                    if (curPathPartsList.Length == oldPathPartsList.Length)
                    {
                        bool notEqual = false;
                        for (int i = 0; i < curPathPartsList.Length; i++)
                        {
                            if (Operators.CompareString(curPathPartsList[i], oldPathPartsList[i], false) != 0)
                            {
                                notEqual = true;
                                break;
                            }
                        }
                        if (!notEqual)
                        {
                            if (item.NewPathList != null)
                                return item.NewPathList;
                            return string.Empty;
                        }
                    }
                }
            }
            return string.Empty;
        }

        /// <summary>
        /// NewParent is checked first and wins over Modified. A class that had no child nodes and
        /// now has some is NewParent, whether or not its path changed. A leaf "A/B" that gains a
        /// child under the same path gives NewParent; "A/B"→"A/C" with no new children gives
        /// Modified. Both paths come from GetXpathIdPairs over these same documents.
        /// </summary>
        private static ClassStructureChangeType GetClassStructureChangeType(XmlNode oldCSDom, XmlNode newCSDom, string oldPath, string newPath)
        {
            XmlNode oldClassStructureNode = GetClassStructureNode(oldPath, oldCSDom);
            XmlNode newClassStructureNode = GetClassStructureNode(newPath, newCSDom);
            bool oldClassStructureNodeHasChilds = oldClassStructureNode.ChildNodes.Count > 0;
            bool newClassStructureNodeHasChilds = newClassStructureNode.ChildNodes.Count > 0;

            // Only if parent is changed new node has childs, and old node not
            if (newClassStructureNodeHasChilds && !oldClassStructureNodeHasChilds)
                return ClassStructureChangeType.NewParent;
            if (!string.Equals(newPath, oldPath, StringComparison.Ordinal))
                return ClassStructureChangeType.Modified;
            return ClassStructureChangeType.NotChanged;
        }

        /// <summary>
        /// Only entries whose paths differ count, so a NewParent entry with an unchanged path does
        /// not let UpdateClassification run.
        /// </summary>
        private bool IsClassStructureChanged()
        {
            foreach (ChangeStructure item in _listOfChanges!)
            {
                if (!string.Equals(item.OldPathList, item.NewPathList, StringComparison.Ordinal))
                    return true;
            }
            return false;
        }

        private static XmlNode GetClassStructureNode(string classPath, XmlNode dom)
        {
            string[] classPathParts = classPath.Split('/');
            var xpath = new StringBuilder("/class");
            foreach (var classPathPart in classPathParts)
            {
                // A name containing an apostrophe cannot sit inside a single-quoted literal, so it
                // is split into a concat call: O'Neil becomes concat('O',"'",'Neil').
                string escapedClassPath = classPathPart.Replace("'", "',\"'\",'");
                if (!string.Equals(escapedClassPath, classPathPart, StringComparison.Ordinal))
                    escapedClassPath = "concat('" + escapedClassPath + "')";
                else
                    escapedClassPath = "'" + escapedClassPath + "'";
                xpath.AppendFormat(System.Globalization.CultureInfo.InvariantCulture, "/class[@name={0}]", escapedClassPath);
            }
            return dom.SelectSingleNode(xpath.ToString())!;
        }

        /// <summary>
        /// For each fetched relationship whose classification maps to a new path, sets that path
        /// and marks the item with action "update" unless it already has an action. It then places
        /// the item in the incoming item's Relationships, creating that node when missing. If the
        /// request already holds a relationship with the same id, that item is edited instead of
        /// adding a second copy.
        /// </summary>
        internal void UpdateClassification(string relName, string classificationPropertyName)
        {
            if (!IsClassStructureChanged())
                return;
            XmlDocument doc = BaseXml.CreateNewXMLDocument();
            GetItemRelationshipsWithClassification(doc, relName, classificationPropertyName);
            var nav = doc.CreateNavigator();
            // Accepts Result/Item under a SOAP Envelope and Body, whether or not those carry the
            // SOAP namespace.
            XPathNodeIterator envelopeBodyResultItemIterator = nav!.Select("/*[local-name()='Envelope' and (namespace-uri()='http://schemas.xmlsoap.org/soap/envelope/' or namespace-uri()='')]/*[local-name()='Body' and (namespace-uri()='http://schemas.xmlsoap.org/soap/envelope/' or namespace-uri()='')]/Result/Item");
            XPathNavigator itemNav = _item.CreateNavigator()!;
            while (envelopeBodyResultItemIterator.MoveNext())
            {
                if (string.Equals(envelopeBodyResultItemIterator.Current!.Name, "Item", StringComparison.Ordinal))
                {
                    XPathNavigator classificationNav = envelopeBodyResultItemIterator.Current.SelectSingleNode(classificationPropertyName)!;
                    string newPath = GetPathForUpdate(classificationNav.Value);
                    if (!string.IsNullOrEmpty(newPath))
                    {
                        classificationNav.SetValue(newPath);
                        XPathNavigator relationshipNav = itemNav.SelectSingleNode("Relationships")!;
                        if (relationshipNav == null)
                        {
                            itemNav.AppendChildElement(string.Empty, "Relationships", string.Empty, string.Empty);
                            relationshipNav = itemNav.SelectSingleNode("Relationships")!;
                        }

                        string relId = envelopeBodyResultItemIterator.Current.GetAttribute("id", string.Empty);
                        XPathNavigator? relationshipData = relationshipNav.SelectSingleNode("Item[@id='" + relId + "']");
                        // MoveToAttribute moves the iterator's current navigator onto the
                        // attribute, so MoveToParent returns it to the Item before its OuterXml is
                        // read below.
                        if (envelopeBodyResultItemIterator.Current.MoveToAttribute("action", string.Empty))
                            envelopeBodyResultItemIterator.Current.MoveToParent();
                        else
                            envelopeBodyResultItemIterator.Current.CreateAttribute(string.Empty, "action", string.Empty, "update");
                        if (relationshipData != null)
                        {
                            var classPathNode = relationshipData.SelectSingleNode("class_path");
                            // A class_path already present in the request is remapped from its own
                            // value, not from the fetched one.
                            if (classPathNode != null)
                            {
                                string newClassPath = GetPathForUpdate(classPathNode.Value);
                                if (!string.IsNullOrEmpty(newClassPath))
                                    classPathNode.SetValue(newClassPath);
                            }
                            else
                            {
                                string newClassPath = newPath;
                                if (!string.IsNullOrEmpty(newClassPath))
                                    classificationNav.SetValue(newClassPath);

                                // Adds a copy of the fetched property, now holding the new path,
                                // to the relationship item already in the request.
                                relationshipData.AppendChild(classificationNav.OuterXml);
                            }
                            // Uses the same move-back step, leaving relationshipData on the Item
                            // element.
                            if (relationshipData.MoveToAttribute("action", string.Empty))
                                relationshipData.MoveToParent();
                            else
                                relationshipData.CreateAttribute(string.Empty, "action", string.Empty, "update");
                        }
                        else
                            relationshipNav.AppendChild(envelopeBodyResultItemIterator.Current.OuterXml);
                    }
                }
            }
        }

        /// <summary>
        /// One recorded change. NewPathList is null for a Deleted class.
        /// </summary>
        private struct ChangeStructure
        {
            public readonly string? OldPathList;
            public readonly string? NewPathList;
            public ClassStructureChangeType ChangeType;

            public ChangeStructure(string? oldPath, string? newPath, ClassStructureChangeType changeType)
            {
                OldPathList = oldPath;
                NewPathList = newPath;
                ChangeType = changeType;
            }
        }

        private enum ClassStructureChangeType
        {
            Modified = 0,
            NewParent = 1,
            Deleted = 2,
            NotChanged = 3
        }
    }
}
