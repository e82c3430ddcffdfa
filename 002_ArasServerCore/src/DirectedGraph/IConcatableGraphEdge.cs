/*
 * Lets an edge be joined with an outgoing or incoming edge, yielding one edge of the same type.
 */
namespace Aras.Server.Core.DirectedGraph
{
    internal interface IConcatableGraphEdge<TKey, TEdge> where TEdge : IGraphEdge<TKey>
    {
        TEdge ConcatWithOutcomingEdge(TEdge outcomingEdge);

        TEdge ConcatWithIncomingEdge(TEdge incomingEdge);
    }
}
