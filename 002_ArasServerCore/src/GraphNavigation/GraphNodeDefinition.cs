/*
 * Describes one kind of graph node and turns a query result item into the nodes it yields. Each
 * node is built from a chain of items running from the top result item down through nested
 * Relationships. A chain is found either by climbing up from every descendant carrying the end
 * query item's alias or by following an internal reference path level by level. Chains share item
 * wrappers through a per-call cache, and the connector lists start empty.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml;
using Aras.IOM;
using Aras.QueryBuilder;
using Aras.Server.Core.MethodInvocation.Compilers;

namespace Aras.Server.Core.GraphNavigation
{
    internal class GraphNodeDefinition : GraphPartDefinition<NodeType>
    {
        public QueryItem StartQueryItem { get; }
        
        public QueryItem EndQueryItem { get; }
        
        public string ExternalQueryReferencePath { get; }
        
        public string InternalQueryReferencePath { get; }
        
        public List<GraphConnectorDefinition> OutgoingConnectors { get; }
        
        public List<GraphConnectorDefinition> IncomingConnectors { get; }

        public GraphNodeDefinition(string id, NodeType nodeType, string nodeViewCardId, QueryItem startQueryItem, QueryItem endQueryItem, 
            string externalQueryReferencePath, string internalQueryReferencePath) : base(id, nodeType, nodeViewCardId)
        {
            this.StartQueryItem = startQueryItem;
            this.EndQueryItem = endQueryItem;
            this.ExternalQueryReferencePath = externalQueryReferencePath;
            this.InternalQueryReferencePath = internalQueryReferencePath;
            this.OutgoingConnectors = new List<GraphConnectorDefinition>();
            this.IncomingConnectors = new List<GraphConnectorDefinition>();
        }

        /// <summary>
        /// Builds a fallback definition with no id, query items, paths or view card; its type lists
        /// fixed property names with their templates, such as generation formed from major_rev and
        /// generation.
        /// </summary>
        public static GraphNodeDefinition CreateDefault(IServerMethodTypeCompiler methodTypeCompiler, ICacheMethod cacheMethod)
        {
            var properties = new[]
            {
                new TypeProperty("icon", "{@icon}", null, methodTypeCompiler, cacheMethod),
                new TypeProperty("type", "{@type}", null, methodTypeCompiler, cacheMethod),
                new TypeProperty("name", "{name}", null, methodTypeCompiler, cacheMethod),
                new TypeProperty("keyed_name", "{keyed_name}", null, methodTypeCompiler, cacheMethod),
                new TypeProperty("generation", "{major_rev}.{generation}", null, methodTypeCompiler, cacheMethod),
                new TypeProperty("classification", "{classification}", null, methodTypeCompiler, cacheMethod),
                new TypeProperty("state", "{state}", null, methodTypeCompiler, cacheMethod)
            };
            return new GraphNodeDefinition(null, new NodeType("DEFAULT", "DEFAULT", null, string.Empty, string.Empty, 
                properties, methodTypeCompiler, cacheMethod), null, null, null, null, null);
        }

        /// <summary>
        /// Runs lazily as an iterator, so no check or XPath query happens until enumeration; an
        /// item whose reference path does not end with a set external path yields no nodes.
        /// </summary>
        public IEnumerable<GraphNode> BuildNodes(Item firstItem, GraphViewDefinition gvd)
        {
            // check item type
            if (!string.IsNullOrEmpty(this.ExternalQueryReferencePath) && !firstItem.getProperty("QB_query_reference_path").EndsWith(this.ExternalQueryReferencePath, StringComparison.Ordinal))
                yield break;
            // && binds tighter than ||: with no start query item, or with the same start and end
            // item and no internal path, the item alone forms one node.
            if (this.StartQueryItem == null || this.StartQueryItem == this.EndQueryItem && string.IsNullOrEmpty(this.InternalQueryReferencePath))
            {
                yield return new GraphNode(new[] { firstItem }, this);
                yield break;
            }
            var itemsCache = new Dictionary<XmlElement, Item>();
            if (string.IsNullOrEmpty(this.InternalQueryReferencePath))
            {
                var relationshipsXPath = string.Format(CultureInfo.InvariantCulture, "descendant::Relationships/Item[@alias='{0}']", this.EndQueryItem.Alias);
                var relationships = firstItem.node.SelectNodes(relationshipsXPath).OfType<XmlElement>().ToList();
                // Without any matching descendant the top item still forms one node.
                if (relationships.Count == 0)
                {
                    yield return new GraphNode(new[] { firstItem }, this);
                    yield break;
                }
                foreach (var relationshipNode in firstItem.node.SelectNodes(relationshipsXPath) )
                {
                    var itemsChain = new List<Item>();
                    // Each match climbs two parents, from its Item through the enclosing
                    // Relationships to the owning Item, until it reaches the top item; reversing
                    // orders the chain from the top down, e.g. firstItem, middle item, match.
                    var currentNode = (XmlElement)relationshipNode;
                    do
                    {
                        var currentItem = TryGetOrAdd(itemsCache, firstItem, currentNode);
                        itemsChain.Add(currentItem);
                        currentNode = (XmlElement)currentNode.ParentNode.ParentNode;
                    }
                    while (currentNode != firstItem.node);
                    itemsChain.Add(firstItem);
                    itemsChain.Reverse();

                    yield return new GraphNode(itemsChain, this);
                }
                yield break;
            }
            // get relationships chain from reference
            var referencesAliases = InternalQueryReferencePath.Split('/').Select((refId) => gvd.QueryDefinition.QueryReferenceByRefId[refId]).Select((queryReference) => queryReference.ChildQueryItem.Alias);
            var resultItemsChains = new List<List<Item>> { new List<Item> { firstItem } };
            // Each step extends every chain by each direct child with the next alias and drops
            // chains without one; if none extends, the loop stops and the previous chains stand.
            // For path a/b, with two a children of which one has three b children, three chains of
            // three items result.
            foreach (var itemAlias in referencesAliases)
            {
                var newResultItemsChains = new List<List<Item>>();
                var relationshipsXPath = string.Format(CultureInfo.InvariantCulture, "Relationships/Item[@alias='{0}']", itemAlias);
                foreach (var itemsChain in resultItemsChains)
                {
                    var relationshipNodes = itemsChain.Last().node.SelectNodes(relationshipsXPath).OfType<XmlElement>().ToList();
                    if (relationshipNodes.Count > 0)
                        newResultItemsChains.AddRange(relationshipNodes.Select((node) => new List<Item>(itemsChain) { TryGetOrAdd(itemsCache, firstItem, node) }));
                }
                if (newResultItemsChains.Count <= 0)
                    break;
                resultItemsChains = newResultItemsChains;
            }
            // create nodes
            foreach (var resultItemsChain in resultItemsChains)
                yield return new GraphNode(resultItemsChain, this);
        }
    }
}
