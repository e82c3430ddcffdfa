namespace Aras.Server.Core.GraphNavigation
{
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Linq;

    /// <summary>
    /// Defines data needed to navigate through Graph views.
    /// </summary>
    internal class GraphViewDefinition
    {
        /// <summary>
        /// Gets id of the <see cref="GraphViewDefinition"/>.
        /// </summary>
        public string Id { get; }

        /// <summary>
        /// Gets name of the <see cref="GraphViewDefinition"/>.
        /// </summary>
        public string Name { get; }

        /// <summary>
        /// Gets the description of the <see cref="GraphViewDefinition"/>.
        /// </summary>
        public string Description { get; }

        /// <summary>
        /// Gets the list of ItemTypes allowed for this <see cref="GraphViewDefinition"/>.
        /// </summary>
        public IReadOnlyList<GraphViewItemType> ItemTypes { get; }

        /// <summary>
        /// Gets the list of nodes that are present in current <see cref="GraphViewDefinition"/>.
        /// </summary>
        public IReadOnlyList<GraphNodeDefinition> Nodes { get; }

        /// <summary>
        /// Gets the list of connectors that are present in current <see cref="GraphViewDefinition"/>.
        /// </summary>
        public IReadOnlyList<GraphConnectorDefinition> Connectors { get; }

        /// <summary>
        /// Gets the <see cref="ParsedQueryDefinition"/> that is used for traversing Graphview.
        /// </summary>
        public ParsedQueryDefinition QueryDefinition { get; }

        /// <summary>
        /// Initializes a new instance of <see cref="GraphViewDefinition"/> class.
        /// </summary>
        /// <param name="id">id.</param>
        /// <param name="name">name.</param>
        /// <param name="description">Description of GraphViewDefinition.</param>
        /// <param name="itemTypes">List of ItemTypes allowed for this GraphView.</param>
        /// <param name="nodes">List of nodes to be associated with the GraphView.</param>
        /// <param name="connectors">List of connectors to be associated with the GraphView.</param>
        /// <param name="queryDefinition">Query definition to traverse GraphView.</param>
        internal GraphViewDefinition(string id, string name, string description,
            IList<GraphViewItemType> itemTypes, IList<GraphNodeDefinition> nodes, IList<GraphConnectorDefinition> connectors,
            ParsedQueryDefinition queryDefinition)
        {
            Id = id;
            Name = name;
            Description = description;
            // The collections wrap the caller's lists rather than copying them, so later changes
            // to those lists show through these properties.
            ItemTypes = new ReadOnlyCollection<GraphViewItemType>(itemTypes);
            Nodes = new ReadOnlyCollection<GraphNodeDefinition>(nodes);
            Connectors = new ReadOnlyCollection<GraphConnectorDefinition>(connectors);
            QueryDefinition = queryDefinition;
        }

        /// <summary>
        /// Creates new instance of <see cref="GraphViewDefinition"/> class with all lists empty.
        /// </summary>
        /// <returns>Instance of an empty <see cref="GraphViewDefinition"/>.</returns>
        public static GraphViewDefinition CreateDefault()
        {
            // Empty arrays rather than null keep the read-only wrappers valid; the query
            // definition is null, so callers must check it before traversing.
            return new GraphViewDefinition(string.Empty, "Default", string.Empty, new GraphViewItemType[0], new GraphNodeDefinition[0], new GraphConnectorDefinition[0], null);
        }

        /// <summary>
        /// Finds a GraphConnectorDefinition with given source/target ItemType values.
        /// Nodes are checked first, if no node for the ItemType is defined, a default <see cref="GraphNodeDefinition"/> instance is created.
        /// Connector for the nodes is then found, if no connector is defined for the nodes, a default <see cref="GraphConnectorDefinition"/> instance is created.
        /// </summary>
        /// <param name="sourceItemType">Source ItemType for the traversal.</param>
        /// <param name="targetItemType">Target ItemType for the traversal.</param>
        /// <returns>A <see cref="GraphConnectorDefinition"/> instance for traversing the defined link between nodes.</returns>
        public GraphConnectorDefinition GetConnectorDefinition(string sourceItemType, string targetItemType, MethodInvocation.Compilers.IServerMethodTypeCompiler methodTypeCompiler, ICacheMethod cacheMethod)
        {
            // Lookup is by ItemType name and takes the first match, so when several nodes share an
            // ItemType only the earliest in the list is used. An unknown type yields a fresh
            // default node.
            GraphNodeDefinition sourceNode = Nodes.FirstOrDefault(definition => definition.TypeDefinition.ItemType.Name == sourceItemType)
                ?? GraphNodeDefinition.CreateDefault(methodTypeCompiler, cacheMethod);
            GraphNodeDefinition targetNode = Nodes.FirstOrDefault(definition => definition.TypeDefinition.ItemType.Name == targetItemType)
                ?? GraphNodeDefinition.CreateDefault(methodTypeCompiler, cacheMethod);

            // Nodes are compared by reference. A default node created above is never in any stored
            // connector, so a missing source or target node always leads to a default connector.
            return Connectors.FirstOrDefault(connector =>
                   connector.SourceNode == sourceNode && connector.TargetNode == targetNode)
                 ?? GraphConnectorDefinition.CreateDefault(methodTypeCompiler, cacheMethod, sourceNode, targetNode);
        }
    }
}
