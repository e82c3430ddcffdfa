using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml;
using Aras.IOM;
using Aras.QueryBuilder;
using Aras.Server.Core.MethodInvocation.Compilers;

namespace Aras.Server.Core.GraphNavigation
{
    /// <summary>
    /// Describes how a connector between two node definitions is built from a query result. The
    /// far node lies below the near node's last item in the result; the items between them are the
    /// connector's items.
    /// </summary>
    internal class GraphConnectorDefinition : GraphPartDefinition<ConnectorType>
    {
        public GraphNodeDefinition SourceNode { get; }

        public GraphNodeDefinition TargetNode { get; }

        public QueryItem StartQueryItem { get; }

        public QueryItem EndQueryItem { get; }

        public string InternalQueryReferencePath { get; }

        public GraphConnectorDefinition(string id, ConnectorType connectorType, string connectorViewCardId, GraphNodeDefinition sourceNode,
            GraphNodeDefinition targetNode, QueryItem startQueryItem, QueryItem endQueryItem, string internalQueryReferencePath)
            : base(id, connectorType, connectorViewCardId)
        {
            this.SourceNode = sourceNode;
            this.TargetNode = targetNode;
            this.StartQueryItem = startQueryItem;
            this.EndQueryItem = endQueryItem;
            this.InternalQueryReferencePath = internalQueryReferencePath;
        }

        /// <summary>
        /// Fallback definition between two nodes that no stored connector joins: no id, no view
        /// card, no properties and the default value and key builders.
        /// </summary>
        public static GraphConnectorDefinition CreateDefault(IServerMethodTypeCompiler methodTypeCompiler, ICacheMethod cacheMethod,
            GraphNodeDefinition sourceNode, GraphNodeDefinition targetNode)
        {
            var connectorType = new ConnectorType("DEFAULT", "DEFAULT", null, string.Empty, string.Empty, new List<TypeProperty>(), methodTypeCompiler, cacheMethod);
            return new GraphConnectorDefinition(null, connectorType, null, sourceNode, targetNode, null, null, null);
        }

        /// <summary>
        /// The key the client uses to ask for this connector's expansion.
        /// </summary>
        public ConnectorKey BuildConnectorKey(GraphViewDefinition gvd)
        {
            return new ConnectorKey
            {
                GraphViewConnectorId = this.Id
            };
        }

        /// <summary>
        /// Builds the connectors that start at fromNode: every item below fromNode's last item that
        /// starts a node of the far definition (farNodeDefinition, or TargetNode when null) gives one
        /// connector from fromNode to that node. Connectors from a node into itself are kept.
        /// </summary>
        public IEnumerable<GraphConnector> BuildConnectors(GraphNode fromNode, GraphViewDefinition gvd, GraphNodeDefinition farNodeDefinition)
        {
            var farDefinition = farNodeDefinition ?? this.TargetNode;
            if (farDefinition?.StartQueryItem == null)
                yield break;
            var nearItem = fromNode.Items.Last();
            var itemsCache = new Dictionary<XmlElement, Item>();
            var xPath = string.Format(CultureInfo.InvariantCulture, "descendant::Relationships/Item[@alias='{0}']", farDefinition.StartQueryItem.Alias);
            foreach (var farElement in nearItem.node.SelectNodes(xPath).OfType<XmlElement>().ToList())
            {
                // The items between the near item and the far item, nearest first.
                var connectorItems = new List<Item>();
                var current = farElement.ParentNode?.ParentNode as XmlElement;
                while (current != null && current != nearItem.node)
                {
                    connectorItems.Insert(0, TryGetOrAdd(itemsCache, nearItem, current));
                    current = current.ParentNode?.ParentNode as XmlElement;
                }
                var farItem = TryGetOrAdd(itemsCache, nearItem, farElement);
                foreach (var farNode in farDefinition.BuildNodes(farItem, gvd))
                {
                    var key = BuildConnectorKey(gvd);
                    key.ConnectorId = this.TypeDefinition.GetKey(connectorItems);
                    yield return new GraphConnector(key, fromNode, farNode, connectorItems, this);
                }
            }
        }
    }
}
