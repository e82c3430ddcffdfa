/*
 * Declares a keyed directed graph: nodes are stored under keys, edges link a parent key to a child
 * key, and edges can be looked up from either end.
 */
using System.Collections.Generic;

namespace Aras.Server.Core.DirectedGraph
{
  internal interface IGraph<TKey, TNode>
  {
    IEnumerable<TNode> Nodes { get; }
    void AddNode(TKey key, TNode node);
    void RemoveNode(TKey key);
    TNode GetNode(TKey key);
    bool HasNode(TKey key);
    void AddEdge(TKey parentKey, TKey childKey);
    void RemoveEdge(TKey parentKey, TKey childKey);
    IEnumerable<IGraphEdge<TKey, TNode>> GetEdgesByParentKey(TKey key);
    IEnumerable<IGraphEdge<TKey, TNode>> GetEdgesByChildKey(TKey key);
    bool HasEdge(TKey parentKey, TKey childKey);
  }
}
