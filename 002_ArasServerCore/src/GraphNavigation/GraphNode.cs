using System.Collections.Generic;
using System.Linq;
using Aras.IOM;

namespace Aras.Server.Core.GraphNavigation
{
    /// <summary>
    /// A node of a graph: the chain of items that one node definition covers, with its key, its
    /// display values and the keys of its connectors.
    /// </summary>
    internal class GraphNode
    {
        /// <summary>
        /// Whether the client shows the node's connectors of one side as expanded. NoState is
        /// written as an empty string, any other state as its number.
        /// </summary>
        public enum ConnectorsStates
        {
            NoState = 0,
            AllConnectorsExpanded = 1
        }

        /// <summary>
        /// Builds the node from the items chain; the key and the values come from the node type's
        /// key and value builders.
        /// </summary>
        public GraphNode(IList<Item> items, GraphNodeDefinition definition)
        {
            Items = items;
            Definition = definition;
            var firstItem = items.First();
            Key = new NodeKey
            {
                GraphViewNodeId = definition.Id ?? string.Empty,
                NodeId = new Dictionary<string, string>(definition.TypeDefinition.GetKey(items)),
                ItemId = firstItem.getID(),
                ItemTypeId = firstItem.getAttribute("typeId")
            };
            Properties = definition.TypeDefinition.GetValues(items, definition.TypeDefinition.ItemType);
        }

        public NodeKey Key { get; }

        public IList<Item> Items { get; }

        public GraphNodeDefinition Definition { get; }

        public IDictionary<string, string> Properties { get; }

        public IList<ConnectorKey> OutgoingConnectors { get; set; } = new List<ConnectorKey>();

        public IList<ConnectorKey> IncomingConnectors { get; set; } = new List<ConnectorKey>();

        public ConnectorsStates connectorsStateIncoming { get; set; }

        public ConnectorsStates connectorsStateOutgoing { get; set; }
    }
}
