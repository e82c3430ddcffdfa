/*
 * Keeps graph nodes in a dictionary keyed by each node's Key and enumerates them as its values.
 */
using System.Collections;
using System.Collections.Generic;

namespace Aras.Server.Core.DirectedGraph
{
    internal class GraphNodesContainer<TKey, TNode> : IGraphNodesContainer<TKey, TNode>
        where TNode : IGraphNode<TKey>
    {
        private readonly Dictionary<TKey, TNode> _nodes = new Dictionary<TKey, TNode>();

        public void AddNode(TNode node)
        {
            // Throws ArgumentException if a node with the same key is already stored.
            _nodes.Add(node.Key, node);
        }

        public void RemoveNode(TNode node)
        {
            // Removal goes by key and ignores unknown keys.
            _nodes.Remove(node.Key);
        }

        public TNode GetNode(TKey key)
        {
            // An unknown key throws KeyNotFoundException, so check HasNode first.
            return _nodes[key];
        }

        public bool HasNode(TKey key)
        {
            return _nodes.ContainsKey(key);
        }

        public IEnumerator<TNode> GetEnumerator()
        {
            return _nodes.Values.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return this.GetEnumerator();
        }
    }
}
