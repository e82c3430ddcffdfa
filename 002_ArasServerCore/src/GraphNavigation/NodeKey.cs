using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace Aras.Server.Core.GraphNavigation
{
    /// <summary>
    /// Identifies a node of a graph. The client gets it as JSON (node_key) and sends it back to
    /// expand the node, so <see cref="ToString"/> and <see cref="FromJson"/> read and write the same
    /// text.
    /// </summary>
    internal class NodeKey : IEquatable<NodeKey>
    {
        /// <summary>
        /// Gets or sets the id of the graph view node definition that built the node; empty when
        /// the node was built without a query definition.
        /// </summary>
        public string GraphViewNodeId { get; set; }

        /// <summary>
        /// Gets or sets the key values of the node: item type name (or query item alias) and id.
        /// </summary>
        public IDictionary<string, string> NodeId { get; set; } = new Dictionary<string, string>();

        /// <summary>
        /// Gets or sets the id of the node's first item.
        /// </summary>
        public string ItemId { get; set; }

        /// <summary>
        /// Gets or sets the item type id of the node's first item.
        /// </summary>
        public string ItemTypeId { get; set; }

        public static NodeKey FromJson(string json)
        {
            return JsonConvert.DeserializeObject<NodeKey>(json);
        }

        /// <summary>
        /// Two keys are equal when they come from the same node definition and hold the same key
        /// values; the order of the values does not matter.
        /// </summary>
        public bool Equals(NodeKey other)
        {
            if (other is null)
                return false;
            if (ReferenceEquals(this, other))
                return true;
            return string.Equals(GraphViewNodeId ?? string.Empty, other.GraphViewNodeId ?? string.Empty, StringComparison.Ordinal)
                && NodeId.Count == other.NodeId.Count
                && NodeId.All(pair => other.NodeId.TryGetValue(pair.Key, out var value) && string.Equals(pair.Value, value, StringComparison.Ordinal));
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as NodeKey);
        }

        public override int GetHashCode()
        {
            var hash = StringComparer.Ordinal.GetHashCode(GraphViewNodeId ?? string.Empty);
            foreach (var pair in NodeId)
                hash ^= StringComparer.Ordinal.GetHashCode(pair.Key) ^ StringComparer.Ordinal.GetHashCode(pair.Value ?? string.Empty);
            return hash;
        }

        /// <summary>
        /// Returns the key as a JSON object.
        /// </summary>
        public override string ToString()
        {
            return JsonConvert.SerializeObject(this);
        }
    }
}
