using System.Collections.Generic;
using System.Linq;
using System.Xml;
using Aras.IOM;
using Aras.Server.Core.DirectedGraph;

namespace Aras.Server.Core.QueryBuilder
{
    /// <summary>
    /// Reads query definitions and runs them (the qry_ExecuteQueryDefinition action), giving the
    /// result as a graph: one node per result item, with an edge from each item to every item
    /// nested in its Relationships.
    /// </summary>
    internal sealed class QueryBuilderService : IQueryBuilder
    {
        private const string QbSpecialPropertiesErrorMessage =
            "QB_query_reference_ref_id and QB_query_reference_path are in the result only when the query items select them.";

        private readonly Innovator _innovator;

        public QueryBuilderService(IServerConnection serverConnection)
        {
            _innovator = new Innovator(serverConnection);
        }

        /// <summary>
        /// The qry_QueryDefinition with its query items (and their select properties) and its
        /// query references.
        /// </summary>
        public Item GetQueryDefinition(string id)
        {
            var queryItem = _innovator.newItem("qry_QueryItem", "get");
            queryItem.addRelationship(_innovator.newItem("qry_QueryItemSelectProperty", "get"));
            var queryDefinition = _innovator.newItem("qry_QueryDefinition", "get");
            queryDefinition.setID(id);
            queryDefinition.addRelationship(queryItem);
            queryDefinition.addRelationship(_innovator.newItem("qry_QueryReference", "get"));

            var result = queryDefinition.apply();
            if (result.isError())
            {
                throw new InnovatorServerException(result.getErrorString());
            }

            return result;
        }

        /// <summary>
        /// Returns the nodes of the top level result items. A result item is matched to its query
        /// item by its alias attribute. The definition item's action is changed in place.
        /// </summary>
        public IEnumerable<QueryBuilderNode> ExecuteQueryDefinition(Item queryDefinition)
        {
            var queryItems = new Dictionary<string, QueryItem>();
            var queryItemRelationships = queryDefinition.getRelationships("qry_QueryItem");
            for (var i = 0; i < queryItemRelationships.getItemCount(); i++)
            {
                var queryItem = queryItemRelationships.getItemByIndex(i);
                var alias = queryItem.getProperty("alias");
                queryItems[alias] = new QueryItem(queryItem.getProperty("ref_id"), alias, queryItem.getProperty("item_type"));
            }

            queryDefinition.setAction("qry_ExecuteQueryDefinition");
            var result = queryDefinition.apply();
            // Error code 0 is "no items found": an empty result.
            if (result.isError() && result.getErrorCode() != "0")
            {
                throw new InnovatorServerException(result.getErrorString());
            }

            var graph = new Graph<int, QueryBuilderNode, QueryBuilderEdge>();
            var rootNodes = new List<QueryBuilderNode>();
            var itemCount = result.isError() ? 0 : result.getItemCount();
            var nextNodeKey = 0;
            for (var i = 0; i < itemCount; i++)
            {
                rootNodes.Add(AddNode(result.getItemByIndex(i).node, queryItems, graph, ref nextNodeKey));
            }

            return rootNodes;
        }

        private static QueryBuilderNode AddNode(XmlElement itemNode, IDictionary<string, QueryItem> queryItems, Graph<int, QueryBuilderNode, QueryBuilderEdge> graph, ref int nextNodeKey)
        {
            var alias = itemNode.GetAttribute("alias");
            var properties = new QueryBuilderItemPropertiesContainer(alias, QbSpecialPropertiesErrorMessage);
            foreach (var property in itemNode.ChildNodes.OfType<XmlElement>().Where(e => e.LocalName != "Relationships"))
            {
                // An item property may hold the item itself instead of its id.
                var nestedItem = property.ChildNodes.OfType<XmlElement>().FirstOrDefault(e => e.LocalName == "Item");
                properties.SetPropertyValue(property.LocalName, nestedItem != null ? nestedItem.GetAttribute("id") : property.InnerText);
                properties.SetPropertyKeyedName(property.LocalName, property.HasAttribute("keyed_name") ? property.GetAttribute("keyed_name") : null);
            }

            queryItems.TryGetValue(alias, out var queryItem);
            var nodeKey = nextNodeKey++;
            var node = new QueryBuilderNode(itemNode.GetAttribute("id"), queryItem, properties, nodeKey, graph);
            graph.AddNode(node);

            var children = itemNode.SelectNodes("Relationships/Item")!.OfType<XmlElement>();
            foreach (var child in children)
            {
                var childNode = AddNode(child, queryItems, graph, ref nextNodeKey);
                var referenceRefId = child.SelectSingleNode("QB_query_reference_ref_id")?.InnerText;
                graph.AddEdge(new QueryBuilderEdge(nodeKey, ((IGraphNode<int>)childNode).Key, referenceRefId, graph));
            }

            return node;
        }
    }
}
