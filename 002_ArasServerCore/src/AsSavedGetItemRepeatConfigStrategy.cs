/*
 * Fetches, in one or two GetItem calls, the items that a repeat-configuration structure needs,
 * matching any generation of each id. The request element is cloned as a template without its id
 * and idlist. What happens next depends on the repeat property's nested Item in the first
 * relationship. When that Item has children, the root ids are fetched with the template as is and
 * the remaining ids with those children lifted onto the top Item, and the two results are merged.
 * When it is empty, all ids are fetched in one query, and when it is absent the ids are fetched
 * with no generation condition.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml;
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Core
{
    internal class AsSavedGetItemRepeatConfigStrategy : LegacyGetItemRepeatConfigStrategy
    {
        internal AsSavedGetItemRepeatConfigStrategy(
            IDatabase database,
            IGetItem getItem,
            IErrorLookup errorLookup,
            XmlElement itemDom,
            IEnumerable<string> rootItemIdList,
            ItemTypeInfo rootItemType,
            string repeatPropertyName,
            ItemTypeInfo repeatItemType,
            int repeatTimes)
            : base(database, getItem, errorLookup, itemDom, rootItemIdList, rootItemType, repeatPropertyName, repeatItemType, repeatTimes) 
        {
        }

        public override XmlDocument GetItemsForStructure(List<string> idList)
        {
            // Working copy of the request element; id and idlist are dropped so that only the id
            // condition set later selects items.
            XmlDocument itemTemplate = BaseXml.CreateNewXMLDocument();
            itemTemplate.AppendChild(itemTemplate.ImportNode(this.ItemElement.CloneNode(true), true));
            itemTemplate.DocumentElement.RemoveAttribute("id");
            itemTemplate.DocumentElement.RemoveAttribute("idlist");

            XmlNode repeatPropertyTemplate = itemTemplate.SelectSingleNode(string.Format(CultureInfo.InvariantCulture, "Item/Relationships/Item/{0}/Item", this.RepeatPropertyName));
            if (repeatPropertyTemplate != null)
            {
                if (repeatPropertyTemplate.ChildNodes.Count > 0)
                {
                    // Root items are queried with the relationship template, so their nested
                    // repeat structure comes back with them; a fault here returns before any
                    // descendant query is made.
                    XmlDocument closureQuery = BuildQueryTemplateToGetItem(itemTemplate, new List<string>(this.RootIdsList));
                    var rootItemOutDom = BaseXml.CreateNewXMLDocument();
                    this.GetItem.GetItem(closureQuery, rootItemOutDom);
                    if (Soap.HasAnyFault(rootItemOutDom))
                    {
                        return rootItemOutDom;
                    }

                    // Ids already fetched as roots are left out: with idList [R, A, B] and root R,
                    // only A and B are queried next.
                    List<string> restIdList = idList.Where(itemId => !this.RootIdsList.Contains(itemId)).ToList();
                    if (restIdList.Count > 0)
                    {
                        var descendantItemQuery = BuildQueryTemplateToGetItem(itemTemplate, restIdList);
                        XmlNode repeatPropertyTemplateClone = descendantItemQuery.ImportNode(repeatPropertyTemplate, true);
                        // Children are moved as each is appended, so the first child is taken
                        // until none remain.
                        while (repeatPropertyTemplateClone.ChildNodes.Count > 0)
                        {
                            descendantItemQuery.DocumentElement.AppendChild(repeatPropertyTemplateClone.ChildNodes[0]);
                        }

                        var descendantItemOutDom = BaseXml.CreateNewXMLDocument();
                        this.GetItem.GetItem(descendantItemQuery, descendantItemOutDom);
                        // A non-zero fault returns the descendant fault document, a zero fault
                        // returns the root result alone, and otherwise the root items are appended
                        // to the descendant result.
                        return Soap.HasNonZeroFault(descendantItemOutDom)
                            ? descendantItemOutDom
                            : Soap.HasZeroFault(descendantItemOutDom)
                            ? rootItemOutDom
                            : MergeRootItemIntoDescendantItems(rootItemOutDom, descendantItemOutDom);
                    }

                    return rootItemOutDom;
                }

                // The nested Item has no children, so the template is used unchanged for every id,
                // roots included.
                XmlDocument fullDepthQuery = BuildQueryTemplateToGetItem(itemTemplate, idList);
                var outDom = BaseXml.CreateNewXMLDocument();
                this.GetItem.GetItem(fullDepthQuery, outDom);
                return outDom;
            }

            // With no repeat-property template the ids are matched with an in condition even when
            // there is only one, and no generation condition is added.
            XmlItem.SetItemProperty(itemTemplate.DocumentElement, "id", string.Join(",", idList));
            XmlItem.SetItemPropertyAttribute(itemTemplate.DocumentElement, "id", "condition", "in");
            var resultDom = BaseXml.CreateNewXMLDocument();
            this.GetItem.GetItem(itemTemplate, resultDom);
            return resultDom;
        }

        /// <summary>
        /// Copies the template into a new document and sets its id and generation criteria. Two or
        /// more ids become one comma-joined value with condition in, e.g. [A, B] gives id "A,B";
        /// one id is set plainly; an empty list sets no id at all. The generation like '%'
        /// condition matches every generation.
        /// </summary>
        private static XmlDocument BuildQueryTemplateToGetItem(XmlDocument getItemTemplate, IList<string> idList)
        {
            var query = BaseXml.CreateNewXMLDocument();
            query.AppendChild(query.ImportNode(getItemTemplate.DocumentElement, true));
            if (idList.Count > 1)
            {
                XmlItem.SetItemProperty(query.DocumentElement, "id", string.Join(",", idList));
                XmlItem.SetItemPropertyAttribute(query.DocumentElement, "id", "condition", "in");
            }
            else if (idList.Count == 1)
            {
                XmlItem.SetItemProperty(query.DocumentElement, "id", idList[0]);
            }

            XmlItem.SetItemProperty(query.DocumentElement, "generation", "%");
            XmlItem.SetItemPropertyAttribute(query.DocumentElement, "generation", "condition", "like");

            return query;
        }

        /// <summary>
        /// Appends a deep copy of every child of the root result's Result element to the descendant
        /// result's Result element and returns the descendant document, so descendants come first
        /// and roots last. Both documents need a SOAP Envelope/Body/Result, in the SOAP 1.1
        /// namespace or in none; the root document itself is left unchanged.
        /// </summary>
        private static XmlDocument MergeRootItemIntoDescendantItems(XmlDocument rootItemOutDom, XmlDocument descendantItemsOutDom)
        {
            var descendantItemsOutNode = (XmlElement)descendantItemsOutDom.SelectSingleNode("/*[local-name()='Envelope' and (namespace-uri()='http://schemas.xmlsoap.org/soap/envelope/' or namespace-uri()='')]/*[local-name()='Body' and (namespace-uri()='http://schemas.xmlsoap.org/soap/envelope/' or namespace-uri()='')]/Result");
            var rootItemOutNode = (XmlElement)rootItemOutDom.SelectSingleNode("/*[local-name()='Envelope' and (namespace-uri()='http://schemas.xmlsoap.org/soap/envelope/' or namespace-uri()='')]/*[local-name()='Body' and (namespace-uri()='http://schemas.xmlsoap.org/soap/envelope/' or namespace-uri()='')]/Result");
            for (int i = 0; i < rootItemOutNode.ChildNodes.Count; i++)
            {
                var itemNodeFromRootItem = (XmlElement)descendantItemsOutDom.ImportNode(rootItemOutNode.ChildNodes[i], true);
                descendantItemsOutNode.AppendChild(itemNodeFromRootItem);
            }

            return descendantItemsOutDom;
        }            
    }
}
