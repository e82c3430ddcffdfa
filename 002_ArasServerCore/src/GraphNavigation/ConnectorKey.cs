using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace Aras.Server.Core.GraphNavigation
{
    /// <summary>
    /// Identifies a connector of a node. With a query definition only
    /// <see cref="GraphViewConnectorId"/> is set; without one the connector follows an item
    /// property (<see cref="PropertyName"/>) or a relationship row (<see cref="RelationshipName"/>,
    /// <see cref="RelationshipTypeId"/>). The client sends it back as JSON to expand the connector.
    /// </summary>
    internal class ConnectorKey : IEquatable<ConnectorKey>
    {
        public string GraphViewConnectorId { get; set; }

        /// <summary>
        /// Gets or sets the key values built by the connector type's key builder.
        /// </summary>
        public IDictionary<string, string> ConnectorId { get; set; }

        public string PropertyName { get; set; }

        public string ItemTypeId { get; set; }

        public string RelationshipName { get; set; }

        public string RelationshipTypeId { get; set; }

        public static ConnectorKey FromJson(string json)
        {
            return JsonConvert.DeserializeObject<ConnectorKey>(json);
        }

        public bool Equals(ConnectorKey other)
        {
            if (other is null)
                return false;
            if (ReferenceEquals(this, other))
                return true;
            return Same(GraphViewConnectorId, other.GraphViewConnectorId)
                && Same(PropertyName, other.PropertyName)
                && Same(ItemTypeId, other.ItemTypeId)
                && Same(RelationshipName, other.RelationshipName)
                && Same(RelationshipTypeId, other.RelationshipTypeId)
                && SameValues(ConnectorId, other.ConnectorId);
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as ConnectorKey);
        }

        public override int GetHashCode()
        {
            return StringComparer.Ordinal.GetHashCode(GraphViewConnectorId ?? string.Empty)
                ^ StringComparer.Ordinal.GetHashCode(PropertyName ?? string.Empty)
                ^ StringComparer.Ordinal.GetHashCode(RelationshipTypeId ?? string.Empty);
        }

        /// <summary>
        /// Returns the key as a JSON object.
        /// </summary>
        public override string ToString()
        {
            return JsonConvert.SerializeObject(this);
        }

        private static bool Same(string a, string b)
        {
            return string.Equals(a ?? string.Empty, b ?? string.Empty, StringComparison.Ordinal);
        }

        private static bool SameValues(IDictionary<string, string> a, IDictionary<string, string> b)
        {
            if (a == null || b == null)
                return (a == null || a.Count == 0) && (b == null || b.Count == 0);
            return a.Count == b.Count && a.All(pair => b.TryGetValue(pair.Key, out var value) && Same(pair.Value, value));
        }
    }
}
