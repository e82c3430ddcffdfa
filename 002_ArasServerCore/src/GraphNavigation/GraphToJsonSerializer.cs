/*
 * Writes a graph as one JSON text into an XML element: name and view definition id first, then the
 * nodes array and the connectors array, each built by hand in a StringBuilder. The finished text
 * becomes the element's inner text, so XML escaping is left to the DOM.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Web;
using System.Xml;

namespace Aras.Server.Core.GraphNavigation
{
    internal static class GraphToJsonSerializer
    {
        public static void Serialize(XmlElement resultNode, Graph graph)
        {
            if (graph == null)
                throw new ArgumentNullException(nameof(graph));
            if (resultNode == null)
                throw new ArgumentNullException(nameof(resultNode));
            var graphJson = new StringBuilder("{ ");
            // Only the name is JavaScript-escaped; gvdId is inserted as it stands.
            graphJson.AppendFormat(CultureInfo.InvariantCulture, "\"name\": \"{0}\",", HttpUtility.JavaScriptStringEncode(graph.Name));
            graphJson.AppendFormat(CultureInfo.InvariantCulture, "\"gvdId\": \"{0}\",", graph.GraphViewDefinitionId);
            graphJson.Append("\"nodes\": [ ");
            GraphToJsonSerializer.WriteNodes(graphJson, graph.Nodes);
            graphJson.Append(" ], \"connectors\": [");
            GraphToJsonSerializer.WriteConnectors(graphJson, graph.Connectors);
            graphJson.Append(" ] }");
            resultNode.InnerText = graphJson.ToString();
        }

        private static void WriteNodes(StringBuilder resultJson, IEnumerable<GraphNode> nodes)
        {
            var isFirst = true;
            foreach (var node in nodes)
            {
                // Writes a comma before every entry except the first, so an empty sequence leaves
                // the array empty.
                if (isFirst)
                    isFirst = false;
                else
                    resultJson.Append(',');
                // A set state is written as its enum's integer, unquoted; NoState becomes an empty
                // JSON string, so a state with integer 2 gives "connectors_state":2 and NoState
                // gives "connectors_state":"".
                string connectorsStateIncoming = node.connectorsStateIncoming != GraphNode.ConnectorsStates.NoState ? ((int)node.connectorsStateIncoming).ToString(CultureInfo.InvariantCulture) : "\"\"";
                string connectorsStateOutgoing = node.connectorsStateOutgoing != GraphNode.ConnectorsStates.NoState ? ((int)node.connectorsStateOutgoing).ToString(CultureInfo.InvariantCulture) : "\"\"";
                // Node and connector keys go in unquoted as their formatted text, and binding
                // names are written unescaped while their values are escaped.
                resultJson.AppendFormat(CultureInfo.InvariantCulture, "{{\"node_key\":{0}," +
                    "\"template_id\":\"{1}\"," +
                    "\"incoming_connectors\":{{\"connectors_state\":{2},\"connector_keys\":[{3}]}}," +
                    "\"outgoing_connectors\":{{\"connectors_state\":{4},\"connector_keys\":[{5}]}}," +
                    "\"data_bindings\":{{{6}}} }}",
                    node.Key,
                    node.Definition?.ViewCardId,
                    connectorsStateIncoming,
                    string.Join(",", node.IncomingConnectors.Select((connectorKey) => connectorKey.ToString())),
                    connectorsStateOutgoing,
                    string.Join(",", node.OutgoingConnectors.Select((connectorKey) => connectorKey.ToString())),
                    string.Join(",", node.Properties.Select((property) => string.Format(CultureInfo.InvariantCulture, "\"{0}\":\"{1}\"", property.Key, HttpUtility.JavaScriptStringEncode(property.Value)))));
            }
        }

        private static void WriteConnectors(StringBuilder resultJson, IEnumerable<GraphConnector> connectors)
        {
            var isFirst = true;
            foreach (var connector in connectors)
            {
                if (isFirst)
                    isFirst = false;
                else
                    resultJson.Append(',');
                resultJson.Append(string.Format(CultureInfo.InvariantCulture, "{{\"connector_key\": {0}, \"source_node_key\": {1}, \"target_node_key\": {2}",
                    connector.Key, connector.From.Key, connector.To.Key));
                // template_id and data_bindings appear only when present, so a connector with key
                // 5 from node 1 to node 2 and neither writes {"connector_key": 5,
                // "source_node_key": 1, "target_node_key": 2}.
                if (!string.IsNullOrEmpty(connector.Definition?.ViewCardId))
                    resultJson.Append(String.Format(CultureInfo.InvariantCulture, ", \"template_id\": \"{0}\"", connector.Definition.ViewCardId));
                var properties = string.Join(",", connector.Properties.Select((property) => string.Format(CultureInfo.InvariantCulture, "\"{0}\":\"{1}\"", property.Key, HttpUtility.JavaScriptStringEncode(property.Value))));
                if (!string.IsNullOrEmpty(properties))
                    resultJson.Append(", \"data_bindings\": {" + properties + "}");
                // Closes the connector object only after the optional fields.
                resultJson.Append('}');
            }
        }
    }
}
