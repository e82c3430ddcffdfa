using System;
using System.Xml;

namespace Aras.IOM
{
    /// <summary>
    /// Wraps an AML Item node (or a set of them) of a document. A single item has node set; a
    /// collection (a result of several items or an XPath selection) has nodeList set. An error is
    /// an item whose document holds a SOAP Fault.
    /// </summary>
    public class Item
    {
        private const string SoapNamespaceCheck = "namespace-uri()='http://schemas.xmlsoap.org/soap/envelope/' or namespace-uri()=''";
        private const string XPathBody = "/*[local-name()='Envelope' and (" + SoapNamespaceCheck + ")]/*[local-name()='Body' and (" + SoapNamespaceCheck + ")]";
        private const string XPathFault = XPathBody + "/*[local-name()='Fault' and (" + SoapNamespaceCheck + ")]";
        private const string I18NNamespace = "http://www.aras.com/I18N";

        /// <summary>
        /// The Result element of a SOAP response document.
        /// </summary>
        public const string XPathResult = XPathBody + "/Result";

        /// <summary>
        /// The top-level Items of a SOAP response document.
        /// </summary>
        public const string XPathResultItem = XPathResult + "/Item";

        /// <summary>
        /// The attribute of a File item that holds the path of its attached content; it does not
        /// leave the client.
        /// </summary>
        internal const string AttachedFileAttribute = "attached_file";

        public XmlDocument dom;
        public XmlElement node;
        public XmlNodeList nodeList;

        protected IServerConnection serverConnection;

        public Item(IServerConnection serverConnection)
        {
            this.serverConnection = serverConnection ?? throw new ArgumentNullException(nameof(serverConnection));
        }

        public Item(IServerConnection serverConnection, string itemTypeName)
            : this(serverConnection, itemTypeName, null)
        {
        }

        /// <summary>
        /// A new item: an Item node under an AML root, marked isNew and isTemp until sent.
        /// </summary>
        public Item(IServerConnection serverConnection, string itemTypeName, string action)
            : this(serverConnection)
        {
            dom = CreateXmlDocument();
            dom.LoadXml("<AML><Item isNew=\"1\" isTemp=\"1\"/></AML>");
            node = (XmlElement)dom.DocumentElement.FirstChild;
            if (!string.IsNullOrEmpty(itemTypeName))
            {
                node.SetAttribute("type", itemTypeName);
            }

            if (!string.IsNullOrEmpty(action))
            {
                node.SetAttribute("action", action);
            }
        }

        private Item(IServerConnection serverConnection, XmlDocument dom, XmlElement node)
            : this(serverConnection)
        {
            this.dom = dom;
            this.node = node;
        }

        /// <summary>
        /// An empty item on the connection, to be filled by loadAML.
        /// </summary>
        public static Item CreateItem(IServerConnection serverConnection)
        {
            return new Item(serverConnection);
        }

        internal static XmlDocument CreateXmlDocument()
        {
            return new XmlDocument { XmlResolver = null };
        }

        #region Items of a response

        /// <summary>
        /// Builds the item that stands for a response document: an error when it holds a Fault,
        /// otherwise the Items under Result (one item, a collection, or none).
        /// </summary>
        internal static Item FromResponse(IServerConnection serverConnection, XmlDocument responseDom)
        {
            var result = new Item(serverConnection) { dom = responseDom };
            if (!result.isError() && responseDom.DocumentElement != null)
            {
                XmlNodeList items = responseDom.SelectNodes(XPathResultItem);
                if (items.Count == 0 && responseDom.SelectSingleNode(XPathResult) == null)
                {
                    // Not a SOAP response: plain AML or a bare Item.
                    items = string.Equals(responseDom.DocumentElement.LocalName, "Item", StringComparison.Ordinal)
                        ? responseDom.SelectNodes("/Item")
                        : responseDom.DocumentElement.SelectNodes("Item");
                }

                result.SetItems(items);
            }

            return result;
        }

        /// <summary>
        /// One node makes a single item; several make a collection.
        /// </summary>
        private void SetItems(XmlNodeList items)
        {
            if (items.Count == 1)
            {
                node = items[0] as XmlElement;
                nodeList = null;
            }
            else
            {
                node = null;
                nodeList = items;
            }
        }

        private Item Wrap(XmlElement element)
        {
            return new Item(serverConnection, dom, element);
        }

        #endregion

        #region Errors

        public bool isError()
        {
            return dom != null && dom.SelectSingleNode(XPathFault) != null;
        }

        /// <summary>
        /// An empty result is the fault with code 0 that a get with no matches gives.
        /// </summary>
        public bool isEmpty()
        {
            return isError() && string.Equals(getErrorCode(), "0", StringComparison.Ordinal);
        }

        public string getErrorString()
        {
            return GetFaultChild("faultstring");
        }

        public string getErrorCode()
        {
            return GetFaultChild("faultcode");
        }

        private string GetFaultChild(string name)
        {
            return dom?.SelectSingleNode(XPathFault + "/" + name)?.InnerText ?? string.Empty;
        }

        #endregion

        #region Load and apply

        /// <summary>
        /// Replaces the item with the parsed AML: a SOAP response, an AML document or a bare Item.
        /// </summary>
        public void loadAML(string AML)
        {
            var newDom = CreateXmlDocument();
            newDom.LoadXml(AML);
            Item loaded = FromResponse(serverConnection, newDom);
            dom = loaded.dom;
            node = loaded.node;
            nodeList = loaded.nodeList;
        }

        /// <summary>
        /// Sends a single item to the server as an ApplyItem request, and a collection as one
        /// ApplyAML request, and returns the result.
        /// </summary>
        public Item apply()
        {
            var inDom = CreateXmlDocument();
            string actionName = "ApplyItem";
            if (node != null)
            {
                inDom.LoadXml(node.OuterXml);
            }
            else if (nodeList != null && nodeList.Count > 0)
            {
                actionName = "ApplyAML";
                inDom.LoadXml("<AML/>");
                foreach (XmlNode itemNode in nodeList)
                {
                    inDom.DocumentElement.AppendChild(inDom.ImportNode(itemNode, true));
                }
            }
            else
            {
                throw new InvalidOperationException("The item holds no Item to apply.");
            }

            var outDom = CreateXmlDocument();
            if (inDom.SelectSingleNode("//Item[@type='File' and @" + AttachedFileAttribute + "]") != null)
            {
                // Files with content go through the user's vault server, which applies the request.
                ((ServerConnectionBase)serverConnection).CallActionThroughVaultServer(actionName, inDom, outDom);
            }
            else
            {
                serverConnection.CallAction(actionName, inDom, outDom);
            }

            return FromResponse(serverConnection, outDom);
        }

        /// <summary>
        /// Sets the action and applies the item.
        /// </summary>
        public Item apply(string action)
        {
            setAction(action);
            return apply();
        }

        public Innovator getInnovator()
        {
            return new Innovator(serverConnection);
        }

        public Item newItem()
        {
            return new Item(serverConnection, string.Empty, string.Empty);
        }

        public Item newItem(string itemTypeName)
        {
            return new Item(serverConnection, itemTypeName, null);
        }

        public Item newItem(string itemTypeName, string action)
        {
            return new Item(serverConnection, itemTypeName, action);
        }

        #endregion

        #region Attributes

        public string getType()
        {
            return getAttribute("type");
        }

        public void setType(string itemTypeName)
        {
            setAttribute("type", itemTypeName);
        }

        public string getAction()
        {
            return getAttribute("action");
        }

        public void setAction(string action)
        {
            setAttribute("action", action);
        }

        /// <summary>
        /// The id attribute, or the id property when the attribute is missing.
        /// </summary>
        public string getID()
        {
            string id = getAttribute("id");
            return string.IsNullOrEmpty(id) ? getProperty("id") : id;
        }

        /// <summary>
        /// Sets the id attribute, and the id property too when the item has one.
        /// </summary>
        public void setID(string id)
        {
            setAttribute("id", id);
            if (GetPropertyNode("id") != null)
            {
                setProperty("id", id);
            }
        }

        /// <summary>
        /// Null when the item has no such attribute.
        /// </summary>
        public string getAttribute(string attributeName)
        {
            XmlElement element = RequireNode();
            return element.HasAttribute(attributeName) ? element.GetAttribute(attributeName) : null;
        }

        public void setAttribute(string attributeName, string attributeValue)
        {
            RequireNode().SetAttribute(attributeName, attributeValue);
        }

        public void removeAttribute(string attributeName)
        {
            RequireNode().RemoveAttribute(attributeName);
        }

        public bool isNew()
        {
            return string.Equals(getAttribute("isNew"), "1", StringComparison.Ordinal);
        }

        private XmlElement RequireNode()
        {
            return node ?? throw new InvalidOperationException("The item is not a single item.");
        }

        #endregion

        #region Properties

        private XmlElement GetPropertyNode(string propertyName)
        {
            return RequireNode().SelectSingleNode(propertyName) as XmlElement;
        }

        private XmlElement GetPropertyNode(string propertyName, string lang)
        {
            if (lang == null)
            {
                return GetPropertyNode(propertyName);
            }

            var ns = new XmlNamespaceManager(dom.NameTable);
            ns.AddNamespace("i18n", I18NNamespace);
            return RequireNode().SelectSingleNode("i18n:" + propertyName + "[@xml:lang='" + lang + "']", ns) as XmlElement;
        }

        private XmlElement GetOrAddPropertyNode(string propertyName, string lang)
        {
            XmlElement property = GetPropertyNode(propertyName, lang);
            if (property == null)
            {
                if (lang == null)
                {
                    property = dom.CreateElement(propertyName);
                }
                else
                {
                    property = dom.CreateElement("i18n", propertyName, I18NNamespace);
                    property.SetAttribute("xml:lang", lang);
                }

                RequireNode().AppendChild(property);
            }

            return property;
        }

        /// <summary>
        /// Null when the item has no such property. An item property gives the id of its item.
        /// </summary>
        public string getProperty(string propertyName)
        {
            return getProperty(propertyName, null, null);
        }

        public string getProperty(string propertyName, string defaultValue)
        {
            return getProperty(propertyName, defaultValue, null);
        }

        public string getProperty(string propertyName, string defaultValue, string lang)
        {
            XmlElement property = GetPropertyNode(propertyName, lang);
            if (property == null)
            {
                return defaultValue;
            }

            if (property.SelectSingleNode("Item") is XmlElement propertyItem)
            {
                return Wrap(propertyItem).getID();
            }

            return property.InnerText;
        }

        public void setProperty(string propertyName, string propertyValue)
        {
            setProperty(propertyName, propertyValue, null);
        }

        public void setProperty(string propertyName, string propertyValue, string lang)
        {
            XmlElement property = GetOrAddPropertyNode(propertyName, lang);
            property.InnerText = propertyValue ?? string.Empty;
        }

        public void removeProperty(string propertyName)
        {
            XmlElement element = RequireNode();
            foreach (XmlNode property in element.SelectNodes(propertyName))
            {
                element.RemoveChild(property);
            }
        }

        /// <summary>
        /// Null when the property or the attribute is missing.
        /// </summary>
        public string getPropertyAttribute(string propertyName, string attributeName)
        {
            return getPropertyAttribute(propertyName, attributeName, null);
        }

        public string getPropertyAttribute(string propertyName, string attributeName, string defaultValue)
        {
            XmlElement property = GetPropertyNode(propertyName);
            return property != null && property.HasAttribute(attributeName) ? property.GetAttribute(attributeName) : defaultValue;
        }

        /// <summary>
        /// Adds an empty property when the item has none of that name.
        /// </summary>
        public void setPropertyAttribute(string propertyName, string attributeName, string attributeValue)
        {
            GetOrAddPropertyNode(propertyName, null).SetAttribute(attributeName, attributeValue);
        }

        public void setPropertyCondition(string propertyName, string condition)
        {
            setPropertyAttribute(propertyName, "condition", condition);
        }

        /// <summary>
        /// The item a property holds; an id with a type attribute makes a new item of that type and id.
        /// Null when the property holds neither.
        /// </summary>
        public Item getPropertyItem(string propertyName)
        {
            XmlElement property = GetPropertyNode(propertyName);
            if (property == null)
            {
                return null;
            }

            if (property.SelectSingleNode("Item") is XmlElement propertyItem)
            {
                return Wrap(propertyItem);
            }

            if (string.IsNullOrEmpty(property.InnerText))
            {
                return null;
            }

            var result = new Item(serverConnection, property.GetAttribute("type"), null);
            result.removeAttribute("isNew");
            result.removeAttribute("isTemp");
            result.setID(property.InnerText);
            return result;
        }

        /// <summary>
        /// Moves the item's node into this item's document, under the property; the given item then
        /// wraps the node there.
        /// </summary>
        public Item setPropertyItem(string propertyName, Item item)
        {
            XmlElement property = GetOrAddPropertyNode(propertyName, null);
            while (property.HasChildNodes)
            {
                property.RemoveChild(property.FirstChild);
            }

            if (item == null)
            {
                return null;
            }

            AdoptInto(item, property);
            return item;
        }

        public Item getRelatedItem()
        {
            return getPropertyItem("related_id");
        }

        public void setRelatedItem(Item relatedItem)
        {
            setPropertyItem("related_id", relatedItem);
        }

        public string getRelatedItemID()
        {
            return getProperty("related_id");
        }

        public Item createRelatedItem(string type, string action)
        {
            var relatedItem = new Item(serverConnection, type, action);
            setRelatedItem(relatedItem);
            return relatedItem;
        }

        private void AdoptInto(Item item, XmlElement parent)
        {
            XmlElement adopted = (XmlElement)dom.ImportNode(item.RequireNode(), true);
            parent.AppendChild(adopted);
            item.dom = dom;
            item.node = adopted;
            item.nodeList = null;
        }

        #endregion

        #region Relationships

        private XmlElement GetOrAddRelationshipsNode()
        {
            XmlElement element = RequireNode();
            if (element.SelectSingleNode("Relationships") is XmlElement relationships)
            {
                return relationships;
            }

            return (XmlElement)element.AppendChild(dom.CreateElement("Relationships"));
        }

        /// <summary>
        /// Moves the item's node under this item's Relationships; the given item then wraps the node
        /// there, so later changes to it go into this item.
        /// </summary>
        public void addRelationship(Item item)
        {
            if (item == null)
            {
                throw new ArgumentNullException(nameof(item));
            }

            AdoptInto(item, GetOrAddRelationshipsNode());
        }

        public Item createRelationship(string type, string action)
        {
            var relationship = new Item(serverConnection, type, action);
            addRelationship(relationship);
            return relationship;
        }

        public void removeRelationship(Item item)
        {
            if (item?.node?.ParentNode is XmlNode parent
                && string.Equals(parent.LocalName, "Relationships", StringComparison.Ordinal)
                && ReferenceEquals(parent.ParentNode, node))
            {
                parent.RemoveChild(item.node);
            }
        }

        /// <summary>
        /// A collection of the item's relationships (empty when it has none).
        /// </summary>
        public Item getRelationships()
        {
            return getRelationships(null);
        }

        public Item getRelationships(string itemTypeName)
        {
            string xpath = string.IsNullOrEmpty(itemTypeName)
                ? "Relationships/Item"
                : "Relationships/Item[@type='" + itemTypeName + "']";
            return new Item(serverConnection, dom, null) { nodeList = RequireNode().SelectNodes(xpath) };
        }

        #endregion

        #region Collections

        /// <summary>
        /// The number of items; an empty result gives 0 and any other error -1.
        /// </summary>
        public int getItemCount()
        {
            if (nodeList != null)
            {
                return nodeList.Count;
            }

            if (node != null)
            {
                return 1;
            }

            if (isError())
            {
                return isEmpty() ? 0 : -1;
            }

            return 0;
        }

        public Item getItemByIndex(int index)
        {
            if (nodeList != null)
            {
                if (index < 0 || index >= nodeList.Count)
                {
                    throw new ArgumentOutOfRangeException(nameof(index));
                }

                return Wrap((XmlElement)nodeList[index]);
            }

            if (node != null && index == 0)
            {
                return Wrap(node);
            }

            throw new ArgumentOutOfRangeException(nameof(index));
        }

        /// <summary>
        /// A relative path is taken from the item's node, or from the document for a collection.
        /// </summary>
        public Item getItemsByXPath(string xpath)
        {
            XmlNode context = (XmlNode)node ?? dom;
            var result = new Item(serverConnection, dom, null);
            result.SetItems(context.SelectNodes(xpath));
            return result;
        }

        private XmlNode GetItemsContainer()
        {
            XmlNode first = node ?? (nodeList != null && nodeList.Count > 0 ? nodeList[0] : null);
            if (first?.ParentNode is XmlElement parent)
            {
                return parent;
            }

            if (dom?.SelectSingleNode(XPathResult) is XmlNode resultNode)
            {
                return resultNode;
            }

            if (dom?.DocumentElement == null)
            {
                dom = CreateXmlDocument();
                dom.LoadXml("<AML/>");
            }

            if (first != null && ReferenceEquals(first, dom.DocumentElement))
            {
                // A bare Item root: put it under an AML root so siblings can be added.
                XmlElement aml = dom.CreateElement("AML");
                dom.ReplaceChild(aml, first);
                aml.AppendChild(first);
                return aml;
            }

            return dom.DocumentElement;
        }

        /// <summary>
        /// Adds the item's nodes to this collection; a single item becomes a collection.
        /// </summary>
        public void appendItem(Item item)
        {
            if (item == null)
            {
                throw new ArgumentNullException(nameof(item));
            }

            if (isError())
            {
                // An empty result becomes an empty collection before the item is added.
                dom = CreateXmlDocument();
                dom.LoadXml("<AML/>");
                node = null;
                nodeList = null;
            }

            XmlNode container = GetItemsContainer();
            for (int i = 0; i < item.getItemCount(); i++)
            {
                container.AppendChild(dom.ImportNode(item.getItemByIndex(i).node, true));
            }

            SetItems(container.SelectNodes("Item"));
        }

        public void removeItem(Item item)
        {
            if (item?.node?.ParentNode is XmlNode parent)
            {
                parent.RemoveChild(item.node);
                if (ReferenceEquals(node, item.node))
                {
                    node = null;
                }

                if (nodeList != null || node == null)
                {
                    SetItems(parent.SelectNodes("Item"));
                }
            }
        }

        #endregion

        #region Locks and promotion

        /// <summary>
        /// 0 when the item is not locked, 1 when the user of the connection holds the lock, 2 when
        /// another user does; read from the item's locked_by_id.
        /// </summary>
        public int getLockStatus()
        {
            string lockedById = getProperty("locked_by_id");
            if (string.IsNullOrEmpty(lockedById))
            {
                return 0;
            }

            return string.Equals(lockedById, serverConnection.getUserID(), StringComparison.Ordinal) ? 1 : 2;
        }

        /// <summary>
        /// Reads locked_by_id from the server into the item, then gives getLockStatus; -1 when the
        /// item cannot be read.
        /// </summary>
        public int fetchLockStatus()
        {
            var query = new Item(serverConnection, getType(), "get");
            query.removeAttribute("isNew");
            query.removeAttribute("isTemp");
            query.setID(getID());
            query.setAttribute("select", "locked_by_id");
            Item result = query.apply();
            if (result.isError() || result.node == null)
            {
                return -1;
            }

            setProperty("locked_by_id", result.getProperty("locked_by_id", string.Empty));
            return getLockStatus();
        }

        public Item lockItem()
        {
            return ApplyLockAction("lock");
        }

        public Item unlockItem()
        {
            return ApplyLockAction("unlock");
        }

        /// <summary>
        /// On success the item takes the locked_by_id of the result.
        /// </summary>
        private Item ApplyLockAction(string action)
        {
            var request = new Item(serverConnection, getType(), action);
            request.removeAttribute("isNew");
            request.removeAttribute("isTemp");
            request.setID(getID());
            Item result = request.apply();
            if (!result.isError() && result.node != null)
            {
                setProperty("locked_by_id", result.getProperty("locked_by_id", string.Empty));
            }

            return result;
        }

        /// <summary>
        /// Promotes the item to the state (a promoteItem request).
        /// </summary>
        public Item promote(string state, string comments)
        {
            var request = new Item(serverConnection, getType(), "promoteItem");
            request.removeAttribute("isNew");
            request.removeAttribute("isTemp");
            request.setID(getID());
            request.setProperty("state", state);
            request.setProperty("comments", comments);
            return request.apply();
        }

        #endregion

        #region Files

        /// <summary>
        /// Downloads the content of this File item from its vault into dir, under the item's
        /// filename, and returns the path of the written file. An existing file is replaced.
        /// </summary>
        public string checkout(string dir)
        {
            string path = System.IO.Path.Combine(dir, getProperty("filename", getID()));
            ((ServerConnectionBase)serverConnection).DownloadFile(this, path, true);
            return path;
        }

        /// <summary>
        /// The File item keeps the path of its content; apply then uploads the content through the
        /// user's vault server, which applies the item (the server refuses a File added by any
        /// other sender).
        /// </summary>
        public void attachPhysicalFile(string filePath)
        {
            setAttribute(AttachedFileAttribute, System.IO.Path.GetFullPath(filePath));
        }

        #endregion

        #region Logical operators

        public Item newOR()
        {
            return NewLogical("or");
        }

        public Item newNOT()
        {
            return NewLogical("not");
        }

        private Item NewLogical(string name)
        {
            var logical = (XmlElement)RequireNode().AppendChild(dom.CreateElement(name));
            return Wrap(logical);
        }

        #endregion

        /// <summary>
        /// The text of the Result element of a response.
        /// </summary>
        public string getResult()
        {
            return dom?.SelectSingleNode(XPathResult)?.InnerText ?? string.Empty;
        }
    }
}
