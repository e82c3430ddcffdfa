/*
 * Directed edge exposing the key of its parent node and the key of its child node.
 */
namespace Aras.Server.Core.DirectedGraph
{
    internal interface IGraphEdge<TKey>
    {
        TKey ParentKey { get; }

        TKey ChildKey { get; }
    }
}
