using System.Collections.Generic;

namespace Aras.Server.Core.GraphNavigation
{
    /// <summary>
    /// The result of a graph navigation request: the nodes and connectors found, written to the
    /// client by <see cref="GraphToJsonSerializer"/>.
    /// </summary>
    internal class Graph
    {
        public string Name { get; set; }

        public string GraphViewDefinitionId { get; set; }

        public IList<GraphNode> Nodes { get; } = new List<GraphNode>();

        public IList<GraphConnector> Connectors { get; } = new List<GraphConnector>();
    }
}
