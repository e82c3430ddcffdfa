using System.Collections.Generic;
using Aras.IOM;

namespace Aras.Server.Core.GraphNavigation
{
    /// <summary>
    /// A connector between two nodes of a graph. From and To can be swapped when a connector found
    /// walking away from the root has to point the other way.
    /// </summary>
    internal class GraphConnector
    {
        /// <summary>
        /// The display values come from the connector type's value builder over the items the
        /// connector covers (none when it follows an item property).
        /// </summary>
        public GraphConnector(ConnectorKey key, GraphNode from, GraphNode to, IList<Item> items, GraphConnectorDefinition definition)
        {
            Key = key;
            From = from;
            To = to;
            Items = items;
            Definition = definition;
            Properties = definition.TypeDefinition.GetValues(items, definition.TypeDefinition.ItemType);
        }

        public ConnectorKey Key { get; }

        public GraphNode From { get; set; }

        public GraphNode To { get; set; }

        public IList<Item> Items { get; }

        public GraphConnectorDefinition Definition { get; }

        public IDictionary<string, string> Properties { get; }
    }
}
