/*
 * Graph node exposing the key that graphs and node containers find it by.
 */
namespace Aras.Server.Core.DirectedGraph
{
    internal interface IGraphNode<TKey>
    {
        TKey Key { get; }
    }
}
