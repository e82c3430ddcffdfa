/*
 * Keyed node store that can also be enumerated directly to yield its nodes.
 */
using System.Collections.Generic;

namespace Aras.Server.Core.DirectedGraph
{
    internal interface IGraphNodesContainer<TKey, TNode> : IEnumerable<TNode> where TNode : IGraphNode<TKey>
    {
        void AddNode(TNode node);

        void RemoveNode(TNode node);

        TNode GetNode(TKey key);

        bool HasNode(TKey key);
    }
}
