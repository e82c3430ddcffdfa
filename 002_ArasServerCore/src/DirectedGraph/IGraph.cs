/*
 * Generic directed graph contract. Nodes are looked up by key, and edges link a parent key to a
 * child key and can be queried from either end. It mirrors the operations of the separate node and
 * edge container interfaces.
 */
using System.Collections.Generic;

namespace Aras.Server.Core.DirectedGraph
{
    internal interface IGraph<TKey, TNode, TEdge> where TNode : IGraphNode<TKey>
                                                  where TEdge : IGraphEdge<TKey>
    {
        IEnumerable<TNode> Nodes { get; }

        void AddNode(TNode node);

        void RemoveNode(TNode node);

        TNode GetNode(TKey key);

        bool HasNode(TKey key);


        void AddEdge(TEdge edge);

        void RemoveEdge(TEdge edge);

        IEnumerable<TEdge> GetEdgesByParentKey(TKey key);

        IEnumerable<TEdge> GetEdgesByChildKey(TKey key);

        bool HasEdge(TKey parentKey, TKey childKey);
    }
}
