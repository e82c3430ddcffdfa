/*
 * Describes a directed edge by the keys and nodes at both ends.
 */
namespace Aras.Server.Core.DirectedGraph
{
  internal interface IGraphEdge<TKey, TNode>
  {
    TKey ParentKey { get; }
    TKey ChildKey { get; }
    TNode ParentNode { get; }
    TNode ChildNode { get; }
  }
}
