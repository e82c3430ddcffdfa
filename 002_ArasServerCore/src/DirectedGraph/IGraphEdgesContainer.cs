/*
 * Stores directed edges and looks them up by either endpoint key. It can also check whether an
 * edge from a given parent to a given child exists.
 */
using System.Collections.Generic;

namespace Aras.Server.Core.DirectedGraph
{
    internal interface IGraphEdgesContainer<TKey, TEdge> where TEdge : IGraphEdge<TKey>
    {
        void AddEdge(TEdge edge);

        void RemoveEdge(TEdge edge);

        IEnumerable<TEdge> GetByParentKey(TKey key);

        IEnumerable<TEdge> GetByChildKey(TKey key);

        bool HasEdge(TKey parentKey, TKey childKey);
    }
}
