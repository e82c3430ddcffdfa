using System.Collections.Generic;
using System.Linq;

namespace Aras.Server.Core.DirectedGraph
{
    /// <summary>
    /// Directed graph data structure. It supports nodes and edges adding and removal at any time.
    /// </summary>
    /// <typeparam name="TNode">Class representing graph node.</typeparam>
    /// <typeparam name="TEdge">Class representing graph edge.</typeparam>
    internal class Graph<TKey, TNode, TEdge> : IGraph<TKey, TNode, TEdge>
        where TNode : IGraphNode<TKey>
        where TEdge : IGraphEdge<TKey>, IConcatableGraphEdge<TKey, TEdge>
    {
        /// <summary>
        /// Nodes and edges are kept apart. Edges are keyed by their (parent, child) pair, so there
        /// is at most one edge per ordered pair.
        /// </summary>
        private readonly IGraphNodesContainer<TKey, TNode> _nodes = new GraphNodesContainer<TKey, TNode>();
        private readonly IGraphEdgesContainer<TKey, TEdge> _edges = new GraphEdgesContainer<TKey, TEdge>();

        /// <summary>
        /// Gets collection of graph's nodes.
        /// </summary>
        public IEnumerable<TNode> Nodes => _nodes;

        /// <summary>
        /// Performs adding of new node into the graph.
        /// </summary>
        /// <param name="node">Graph node.</param>
        public void AddNode(TNode node)
        {
            _nodes.AddNode(node);
        }

        /// <summary>
        /// Performs node removal from the graph. Node's key description is used for node identification.
        /// If there are incoming and outcoming edges connected to this node, they will be deleted.
        /// Edges will be recalculated if removed node was link between other nodes.
        /// </summary>
        /// <param name="node">Graph node.</param>
        public void RemoveNode(TNode node)
        {
            // Removing an unknown node does nothing.
            if (!_nodes.HasNode(node.Key))
            {
                return;
            }

            // Materialize resulting enumerables to avoid changing the source collection while iterating.
            var incomingEdges = GetEdgesByChildKey(node.Key).ToArray();
            var outcomingEdges = GetEdgesByParentKey(node.Key).ToArray();

            // Each incoming edge is concatenated with each outgoing edge so reachability survives.
            // For example, A→N, B→N and N→C become A→C and B→C.
            if (incomingEdges.Any())
            {
                for (int i = 0; i < incomingEdges.Length; i++)
                {
                    TEdge edge = incomingEdges[i];

                    _edges.RemoveEdge(edge);

                    for (int j = 0; j < outcomingEdges.Length; j++)
                    {
                        var outcomingEdge = outcomingEdges[j];

                        // Outgoing edges are removed once, on the first pass; later passes reuse
                        // the copies in the array.
                        if (i == 0)
                        {
                            _edges.RemoveEdge(outcomingEdge);
                        }

                        // If a bridged pair already has an edge, the container's Dictionary.Add
                        // throws.
                        AddEdge(outcomingEdge.ConcatWithIncomingEdge(edge));
                    }
                }
            }
            else
            {
                // Without incoming edges there is nothing to bridge, so outgoing edges are just
                // dropped.
                for (int i = 0; i < outcomingEdges.Length; i++)
                {
                    TEdge edges = outcomingEdges[i];
                    _edges.RemoveEdge(edges);
                }
            }

            // The node goes last, after all its edges are removed or rerouted.
            _nodes.RemoveNode(node);
        }

        /// <summary>
        /// Gets graph's node identified by given key.
        /// </summary>
        /// <param name="key">Key identifying particular node.</param>
        /// <returns>Graph node identified by given key.</returns>
        public TNode GetNode(TKey key)
        {
            // Throws KeyNotFoundException for an unknown key; call HasNode first.
            return _nodes.GetNode(key);
        }

        /// <summary>
        /// Checks if graph contains particular node identified by given key.
        /// </summary>
        /// <param name="key">Key identifying particular node.</param>
        /// <returns><c>TRUE</c> if node exists, <c>FALSE</c> otherwise.</returns>
        public bool HasNode(TKey key)
        {
            return _nodes.HasNode(key);
        }

        /// <summary>
        /// Performs edge adding.
        /// </summary>
        /// <param name="edge">Graph edge.</param>
        public void AddEdge(TEdge edge)
        {
            _edges.AddEdge(edge);
        }

        /// <summary>
        /// Performs edge removal, if such exists.
        /// </summary>
        /// <param name="edge">Graph edge.</param>
        public void RemoveEdge(TEdge edge)
        {
            _edges.RemoveEdge(edge);
        }

        /// <summary>
        /// Returns the container's live collection, and registers an empty bucket for an unknown
        /// key. Copy it before changing edges.
        /// </summary>
        public IEnumerable<TEdge> GetEdgesByParentKey(TKey key)
        {
            return _edges.GetByParentKey(key);
        }

        public IEnumerable<TEdge> GetEdgesByChildKey(TKey key)
        {
            return _edges.GetByChildKey(key);
        }

        /// <summary>
        /// Checks if given pair of vertices has edge between them in graph.
        /// </summary>
        /// <param name="parentKey">Parent node key.</param>
        /// <param name="childKey">Child node key.</param>
        /// <returns><c>TRUE</c> if edge exists, <c>FALSE</c> otherwise.</returns>
        public bool HasEdge(TKey parentKey, TKey childKey)
        {
            return _edges.HasEdge(parentKey, childKey);
        }
    }
}
