/*
 * Reads a repeat-configuration request, picks a fetch strategy from its resolution attribute and
 * builds one item structure per root id. The constructor parses the repeat relationship, the
 * repeat count and the root ids, and chooses AsSaved, Released or Current, or Legacy when
 * resolution is empty or does not parse. GetItemRepeatConfig then asks the strategy for the
 * dependency map, flattens it to ids, fetches all of them in one result, indexes that result by id
 * and lets the strategy assemble each root's tree from it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml;

namespace Aras.Server.Core
{
    internal class GetItemRepeatConfigImplementation
    {
        private enum ResolutionType
        {
            AsSaved,
            Released,
            Current
        }

        private readonly IGetItemRepeatConfigStrategy _getItemRepeatConfigStrategy;
        private readonly int _repeatTimes;
        private readonly List<string> _rootItemIds;

        internal GetItemRepeatConfigImplementation(ICacheItemType cacheItemType, IDatabase database, Abstractions.Internal.IGetItem getItem, Abstractions.Internal.IErrorLookup errorLookup, XmlDocument itemDom)
        {
            XmlElement requestItem = Soap.GetNotNullRequestItem(itemDom, errorLookup);
            // The first Relationships/Item at any depth that carries repeatProp names the property
            // to follow; without one the request is rejected with ArgumentException.
            var repeatProperty = (XmlElement)requestItem.SelectSingleNode(".//Relationships/Item[@repeatProp]");
            if (repeatProperty == null)
            {
                throw new ArgumentException(".//Relationships/Item[@repeatProp] is missing", "itemDom");
            }

            string repeatPropertyName = repeatProperty.GetAttribute("repeatProp");
            if (string.Equals(repeatPropertyName, "related_id", StringComparison.Ordinal))
            {
                repeatProperty.SetAttribute("related_expand", "0");
            }

            // GetAttribute gives an empty string when repeatTimes is absent, and Convert.ToInt32
            // throws FormatException on that or on any non-numeric text.
            this._repeatTimes = Convert.ToInt32(repeatProperty.GetAttribute("repeatTimes"), CultureInfo.InvariantCulture);

            this._rootItemIds = new List<string>();
            var idList = requestItem.GetAttribute("idlist");
            // Without idlist the single id is required; with idlist, e.g. "A, B", the roots are A
            // and B in that order, trimmed of spaces.
            if (string.IsNullOrEmpty(idList))
            {
                string rootItemId = XmlItem.GetNotEmptyId(requestItem, errorLookup);
                this._rootItemIds.Add(rootItemId);
            }
            else
            {
                this._rootItemIds = idList.Split(',').Select(s => s.Trim()).ToList();
            }

            var repeatItemType = cacheItemType.GetItemType(requestItem);
            var rootItemType = cacheItemType.GetItemType(repeatProperty);

            string resolutionAttr = requestItem.GetAttribute("resolution");
            // This Enum.TryParse overload is case-sensitive, so only the exact names AsSaved,
            // Released or Current select those strategies.
            if (!string.IsNullOrEmpty(resolutionAttr) && Enum.TryParse(resolutionAttr, out ResolutionType resolution))
            {
                switch (resolution)
                {
                    case ResolutionType.AsSaved:
                        this._getItemRepeatConfigStrategy = new AsSavedGetItemRepeatConfigStrategy(database, getItem, errorLookup, requestItem, this._rootItemIds, repeatItemType, repeatPropertyName, rootItemType, this._repeatTimes);
                        break;
                    case ResolutionType.Released:
                        this._getItemRepeatConfigStrategy = new ReleasedGetItemRepeatConfigStrategy(database, getItem, errorLookup, requestItem, this._rootItemIds, repeatItemType, repeatPropertyName, rootItemType, this._repeatTimes);
                        break;
                    case ResolutionType.Current:
                        this._getItemRepeatConfigStrategy = new CurrentGetItemRepeatConfigStrategy(database, getItem, errorLookup, requestItem, this._rootItemIds, repeatItemType, repeatPropertyName, rootItemType, this._repeatTimes);
                        break;
                    default:
                        break;
                }
            }
            else
            {
                this._getItemRepeatConfigStrategy = new LegacyGetItemRepeatConfigStrategy(database, getItem, errorLookup, requestItem, this._rootItemIds, repeatItemType, repeatPropertyName, rootItemType, this._repeatTimes);
            }
        }

        /// <summary>
        /// Returns one document per root id found in the result, in idlist order, or a single fault
        /// document if the structure fetch failed.
        /// </summary>
        internal IEnumerable<XmlDocument> GetItemRepeatConfig()
        {
            var resultList = new List<XmlDocument>();
            // The steps must run in this order: the flat id list is derived from the dependency
            // map, and the single fetch needs that list.
            IDictionary dependencyDictionary = this._getItemRepeatConfigStrategy.GetDictionaryOfItemDependencies(this._repeatTimes);
            List<string> dependentIDList = this._getItemRepeatConfigStrategy.GetFlatIDListOfItemDependencies(dependencyDictionary);
            XmlDocument queryOutDom = this._getItemRepeatConfigStrategy.GetItemsForStructure(dependentIDList);
            if (Soap.HasAnyFault(queryOutDom))
            {
                // The fault is copied into a fresh document and returned as the only entry.
                XmlDocument faultDom = XML.CreateNewXMLDocument();
                faultDom.AppendChild(faultDom.ImportNode(queryOutDom.DocumentElement, true));
                resultList.Add(faultDom);
                return resultList;
            }

            IDictionary queryOutDictionary = GetDictionaryFromData(queryOutDom);
            foreach (string rootItemId in this._rootItemIds)
            {
                // The non-generic indexer returns null for an id that is not in the result, so a
                // root that was not found is skipped and produces no document.
                var rootElement = (XmlElement)queryOutDictionary[rootItemId];
                if (rootElement == null)
                {
                    continue;
                }

                // Each root gets its own deep clone and an empty visited list, so the element held
                // in the dictionary is not the one handed to BuildItemStructure and ids seen under
                // one root do not carry over to the next.
                XmlElement rootElementClone = (XmlElement)rootElement.CloneNode(true);
                var visitedItemIDs = new List<string>();
                this._getItemRepeatConfigStrategy.BuildItemStructure(queryOutDictionary, rootElementClone, dependencyDictionary, this._repeatTimes, visitedItemIDs);
                XmlDocument rootItemStructureDom = XML.CreateNewXMLDocument();
                rootItemStructureDom.AppendChild(rootItemStructureDom.ImportNode(rootElementClone, true));
                resultList.Add(rootItemStructureDom);
            }

            return resultList;
        }

        /// <summary>
        /// Indexes the children of the SOAP Envelope/Body/Result element by their id attribute; two
        /// children with the same id make Dictionary.Add throw ArgumentException.
        /// </summary>
        private static IDictionary GetDictionaryFromData(XmlNode queryOutDom)
        {
            var resultDictionary = new Dictionary<string, XmlElement>();
            var resultNode = (XmlElement)queryOutDom.SelectSingleNode("/*[local-name()='Envelope' and (namespace-uri()='http://schemas.xmlsoap.org/soap/envelope/' or namespace-uri()='')]/*[local-name()='Body' and (namespace-uri()='http://schemas.xmlsoap.org/soap/envelope/' or namespace-uri()='')]/Result");
            foreach (XmlElement item in resultNode.ChildNodes)
            {
                resultDictionary.Add(item.GetAttribute("id"), item);
            }

            return resultDictionary;
        }
    }
}
