/*
 * Stores each directed edge twice, once under parent key then child key and once under child key
 * then parent key, so edges leaving or entering a node are both found by direct lookup. AddEdge,
 * RemoveEdge and HasEdge touch both maps, and only one edge is kept per ordered pair of keys.
 */
using System;
using System.Collections.Generic;

namespace Aras.Server.Core.DirectedGraph
{
    internal class GraphEdgesContainer<TKey, TEdge> : IGraphEdgesContainer<TKey, TEdge>
        where TEdge : IGraphEdge<TKey>
    {
        /// <summary>
        /// Outer key is the parent key and inner key the child key; _incomingEdges holds the same
        /// edges with the keys swapped.
        /// </summary>
        private readonly Dictionary<TKey, Dictionary<TKey, TEdge>> _outcomingEdges = new Dictionary<TKey, Dictionary<TKey, TEdge>>();
        private readonly Dictionary<TKey, Dictionary<TKey, TEdge>> _incomingEdges = new Dictionary<TKey, Dictionary<TKey, TEdge>>();

        public void AddEdge(TEdge edge)
        {
            if (edge == null)
            {
                throw new ArgumentNullException(nameof(edge));
            }

            EnsureKeyPresence(_outcomingEdges, edge.ParentKey);
            EnsureKeyPresence(_incomingEdges, edge.ChildKey);

            // Dictionary.Add throws ArgumentException when an edge for the same parent and child
            // already exists, so a duplicate pair is rejected rather than replaced.
            _outcomingEdges[edge.ParentKey].Add(edge.ChildKey, edge);
            _incomingEdges[edge.ChildKey].Add(edge.ParentKey, edge);
        }

        /// <summary>
        /// An edge that is not stored is ignored, and emptied inner maps are left in place.
        /// </summary>
        public void RemoveEdge(TEdge edge)
        {
            if (_outcomingEdges.TryGetValue(edge.ParentKey, out var outcomingEdges))
            {
                outcomingEdges.Remove(edge.ChildKey);
            }

            if (_incomingEdges.TryGetValue(edge.ChildKey, out var incomingEdges))
            {
                incomingEdges.Remove(edge.ParentKey);
            }
        }

        public IEnumerable<TEdge> GetByParentKey(TKey key)
        {
            // An unknown key gets an empty entry, so the result is an empty sequence, not a
            // KeyNotFoundException.
            EnsureKeyPresence(_outcomingEdges, key);
            return _outcomingEdges[key].Values;
        }

        public IEnumerable<TEdge> GetByChildKey(TKey key)
        {
            EnsureKeyPresence(_incomingEdges, key);
            return _incomingEdges[key].Values;
        }

        public bool HasEdge(TKey parentKey, TKey childKey)
        {
            // True only when both maps record the pair.
            return _outcomingEdges.TryGetValue(parentKey, out var outcomingEdges) && outcomingEdges.ContainsKey(childKey)
                && _incomingEdges.TryGetValue(childKey, out var incomingEdges) && incomingEdges.ContainsKey(parentKey);
        }

        private static void EnsureKeyPresence(Dictionary<TKey, Dictionary<TKey, TEdge>> edges, TKey key)
        {
            if (!edges.ContainsKey(key))
            {
                edges[key] = new Dictionary<TKey, TEdge>();
            }
        }
    }
}
