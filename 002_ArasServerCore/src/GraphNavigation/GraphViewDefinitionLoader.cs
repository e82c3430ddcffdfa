/*
 * Builds a GraphViewDefinition from the gn_GraphViewDefinition item with the given id, or returns
 * the default definition when the id is null or empty. One nested "get" request brings back the
 * definition together with its item types, nodes and connectors, and each node or connector comes
 * with its view template, type, type properties and start/end query items. A second, optional
 * request loads the linked query definition. Nodes are parsed first because connectors find their
 * endpoints among them and item types find their entry node among them. Parsing nodes also fills
 * the query definition's alias mapping, and parsing connectors adds each connector to its endpoint
 * nodes' connector lists.
 */
namespace Aras.Server.Core.GraphNavigation
{
    using System.Collections.Generic;
    using Aras.IOM;
    using System.Linq;
    using Aras.QueryBuilder;
    using Aras.Server.Core.MethodInvocation.Compilers;

    /// <summary>
    /// Class for loading GraphViewDefinition.
    /// </summary>
    internal static class GraphViewDefinitionLoader
    {
        public static GraphViewDefinition LoadFromDatabase(Innovator innovator, ICacheItemType cacheItemType, IServerMethodTypeCompiler methodTypeCompiler, ICacheMethod cacheMethod, string id)
        {
            if (string.IsNullOrEmpty(id) == false)
            {
                // The data access layer is used only by LoadNodes, to find a card id for nodes
                // whose view has no template relationship.
                var dataAccessLayer = new DataAccessLayer(innovator);

                // This single apply returns everything CreateGvdRequest selected, so the Load*
                // helpers read relationships and property items from gvdItem without issuing more
                // requests.
                var gvdItem = CreateGvdRequest(innovator, id).apply();
                var name = gvdItem.getProperty("name");
                var description = gvdItem.getProperty("description");
                var queryDefinitionId = gvdItem.getProperty("query_definition_id");

                // Without a query_definition_id, queryDefinition stays null and is passed on as
                // such; LoadNodes then skips writing its alias mapping.
                ParsedQueryDefinition queryDefinition;
                if (!string.IsNullOrEmpty(queryDefinitionId))
                {
                    var request = innovator.newItem("qry_QueryDefinition", "get");
                    request.setID(queryDefinitionId);
                    request.setAttribute("levels", "2"); //We need the qry_QueryDefinition -> qry_QueryItem relationship and the ref_related_id item
                    queryDefinition = new ParsedQueryDefinition(request.apply());
                }
                else
                {
                    queryDefinition = null;
                }

                // The order matters: connectors and item types both resolve node ids with First
                // against this list, so it must be complete before either is loaded.
                var nodes = LoadNodes(gvdItem, dataAccessLayer, cacheItemType, methodTypeCompiler, cacheMethod, queryDefinition);
                var connectors = LoadConnectors(gvdItem, nodes, cacheItemType, methodTypeCompiler, cacheMethod, queryDefinition);
                var itemTypes = LoadItemTypes(gvdItem, cacheItemType, nodes);
                return new GraphViewDefinition(id, name, description, itemTypes, nodes, connectors, queryDefinition);
            }
            return GraphViewDefinition.CreateDefault();
        }

        /// <summary>
        /// Builds one nested request for the definition, selecting only name, description and
        /// query_definition_id. Its gn_GraphViewItemType rows bring related_id and
        /// entry_graph_view_node_id. Nodes and connectors share one sub-request shape and differ
        /// only in the item type names and in the type properties selected; only the node type asks
        /// for itemtype_id.
        /// </summary>
        private static Item CreateGvdRequest(Innovator innovator, string id)
        {
            var request = innovator.newItem("gn_GraphViewDefinition", "get");
            request.setID(id);
            request.setAttribute("select", "name,description,query_definition_id");

            var itemType = innovator.newItem("gn_GraphViewItemType", "get");
            itemType.setAttribute("select", "related_id,entry_graph_view_node_id");
            request.addRelationship(itemType);

            request.addRelationship(CreateGvdRelationshipRequest(innovator, "gn_GraphViewNode",
                "node_view_id",
                "node_type_id",
                "gn_NodeViewDefinition",
                "gn_NodeViewTemplate",
                "gn_NodeType",
                "id,name,key_builder_method_id,value_builder_method_id,itemtype_id",
                "gn_NodeTypeProperty"));

            request.addRelationship(CreateGvdRelationshipRequest(innovator, "gn_GraphViewConnector",
                "connector_view_id",
                "connector_type_id",
                "gn_ConnectorViewDefinition",
                "gn_ConnectorViewTemplate",
                "gn_ConnectorType",
                "id,name,key_builder_method_id,value_builder_method_id",
                "gn_ConnectorTypeProperty"));
            return request;
        }

        /// <summary>
        /// Each referenced view, type and query item is attached with setPropertyItem, so it comes
        /// back expanded inside the relationship row instead of as a bare id. The view also brings
        /// its template relationship with the related template's name and template_definition. The
        /// type also brings its property relationships.
        /// </summary>
        private static Item CreateGvdRelationshipRequest(Innovator innovator,
            string gvdRelationshipName,
            string viewPropertyName,
            string typePropertyName,
            string viewRelationshipName,
            string viewTemplateRelationshipName,
            string typeRelationshipName,
            string typeProperties,
            string propertyRelationshipName)
        {
            var request = innovator.newItem(gvdRelationshipName, "get");
            // Nodes and connectors ask for the same column list. LoadNodes reads
            // ext_query_reference_path, only LoadConnectors reads source_endpoint_id,
            // target_endpoint_id and is_incoming, and both read the start and end query items.
            request.setAttribute("select", viewPropertyName + "," + typePropertyName + ",start_query_item_id,end_query_item_id,ext_query_reference_path,int_query_reference_path,id,source_endpoint_id,target_endpoint_id,is_incoming");

            var viewRequest = innovator.newItem(viewRelationshipName, "get");
            viewRequest.setAttribute("select", "id,name");

            var viewTemplateRequest = innovator.newItem(viewTemplateRelationshipName, "get");
            viewTemplateRequest.setAttribute("select", "related_id(name,template_definition)");

            viewRequest.addRelationship(viewTemplateRequest);
            request.setPropertyItem(viewPropertyName, viewRequest);

            var typeRequest = innovator.newItem(typeRelationshipName, "get");
            typeRequest.setAttribute("select", typeProperties);

            var typePropertyRequest = innovator.newItem(propertyRelationshipName, "get");
            typePropertyRequest.setAttribute("select", "name,value_template,value_builder_method_id");

            typeRequest.addRelationship(typePropertyRequest);
            request.setPropertyItem(typePropertyName, typeRequest);

            var startQueryItemRequest = innovator.newItem("qry_QueryItem", "get");
            // Only ref_id is needed, because the loaders turn it into a QueryItem through
            // ParsedQueryDefinition.QueryItemsByRefId rather than reading this item.
            startQueryItemRequest.setAttribute("select", "ref_id");
            request.setPropertyItem("start_query_item_id", startQueryItemRequest);

            var endQueryItemRequest = innovator.newItem("qry_QueryItem", "get");
            endQueryItemRequest.setAttribute("select", "ref_id");
            request.setPropertyItem("end_query_item_id", endQueryItemRequest);
            return request;
        }

        /// <summary>
        /// Wraps each gn_GraphViewItemType row in a GraphViewItemType, taking the ItemTypeInfo from
        /// the cache by related_id. An empty entry_graph_view_node_id gives a null entry node. A
        /// non-empty one must match the Id of a loaded node, or First throws
        /// InvalidOperationException.
        /// </summary>
        private static IList<GraphViewItemType> LoadItemTypes(Item gvdItem, ICacheItemType cacheItemType, IEnumerable<GraphNodeDefinition> nodeDefinitions)
        {
            IList<GraphViewItemType> itemTypes = new List<GraphViewItemType>();

            var itemTypeRelationships = gvdItem.getRelationships("gn_GraphViewItemType");
            for (int i = 0; i < itemTypeRelationships.getItemCount(); i++)
            {
                var itemTypeItem = itemTypeRelationships.getItemByIndex(i);
                var id = itemTypeItem.getProperty("related_id");
                var itemType = cacheItemType.GetItemType(CriteriaType.Id, id);

                string nodeDefinitionId = itemTypeItem.getProperty("entry_graph_view_node_id");
                var nodeDefinition = !string.IsNullOrEmpty(nodeDefinitionId) ? nodeDefinitions.First(definition => definition.Id == nodeDefinitionId) : null;
                itemTypes.Add(new GraphViewItemType(itemType, nodeDefinition));
            }

            return itemTypes;
        }
        /// <summary>
        /// Turns each gn_GraphViewNode row into a GraphNodeDefinition, which holds the view
        /// definition id, the start and end query items, both reference paths and a NodeType built
        /// from the expanded node_type_id item and its property rows.
        /// </summary>
        private static IList<GraphNodeDefinition> LoadNodes(Item gvdItem, IDataAccessLayer dataAccessLayer, ICacheItemType cacheItemType,
            IServerMethodTypeCompiler methodTypeCompiler, ICacheMethod cacheMethod, ParsedQueryDefinition queryDefinition)
        {
            IList<GraphNodeDefinition> nodes = new List<GraphNodeDefinition>();

            var nodeRelationships = gvdItem.getRelationships("gn_GraphViewNode");
            for (int i = 0; i < nodeRelationships.getItemCount(); i++)
            {
                var nodeItem = nodeRelationships.getItemByIndex(i);

                var id = nodeItem.getID();

                // The view definition id is taken from the related_id of the first
                // gn_NodeViewTemplate on the node's view. If there is no view or no template, it
                // stays empty and is filled in by the data access layer further down.
                var viewDefId = string.Empty;
                var viewDefinitionItem = nodeItem.getPropertyItem("node_view_id");
                if (viewDefinitionItem != null)
                {
                    var viewTemplateRelationships = viewDefinitionItem.getRelationships("gn_NodeViewTemplate");
                    if (viewTemplateRelationships.getItemCount() > 0)
                    {
                        viewDefId = viewTemplateRelationships.getItemByIndex(0).getPropertyItem("related_id").getID();
                    }
                }

                var startQueryItem = nodeItem.getPropertyItem("start_query_item_id");
                QueryItem startQueryItemObj = null;
                if (startQueryItem != null)
                {
                    // The ref_id read from the expanded query item is resolved to the QueryItem
                    // object held by the parsed query definition.
                    startQueryItemObj = queryDefinition.QueryItemsByRefId[startQueryItem.getProperty("ref_id")];
                }

                var endQueryItem = nodeItem.getPropertyItem("end_query_item_id");
                QueryItem endQueryItemObj = null;
                if (endQueryItem != null)
                {
                    endQueryItemObj = queryDefinition.QueryItemsByRefId[endQueryItem.getProperty("ref_id")];
                }

                string extQueryRefPath = nodeItem.getProperty("ext_query_reference_path");
                string intQueryRefPath = nodeItem.getProperty("int_query_reference_path");

                var nodeTypeItem = nodeItem.getPropertyItem("node_type_id");
                var nodeTypeId = nodeTypeItem.getID();
                var nodeTypeName = nodeTypeItem.getProperty("name");
                var itemTypeId = nodeTypeItem.getProperty("itemtype_id");
                // An empty itemtype_id leaves the node type without an ItemTypeInfo instead of
                // asking the cache.
                var itemType = !string.IsNullOrEmpty(itemTypeId) ? cacheItemType.GetItemType(CriteriaType.Id, itemTypeId) : null;

                var valueBuilderId = nodeTypeItem.getProperty("value_builder_method_id");
                var keyBuilderId = nodeTypeItem.getProperty("key_builder_method_id");

                var propertyRelationships = nodeTypeItem.getRelationships("gn_NodeTypeProperty");

                // Each gn_NodeTypeProperty row becomes a TypeProperty with its name, value
                // template and builder method id, and it gets the same compiler and method cache
                // as the type.
                IList<TypeProperty> properties = new List<TypeProperty>();
                for (int j = 0; j < propertyRelationships.getItemCount(); j++)
                {
                    var propertyItem = propertyRelationships.getItemByIndex(j);

                    var propertyName = propertyItem.getProperty("name");
                    var propertyTemplate = propertyItem.getProperty("value_template");
                    var propertyBuilderId = propertyItem.getProperty("value_builder_method_id");

                    properties.Add(new TypeProperty(propertyName, propertyTemplate, propertyBuilderId, methodTypeCompiler, cacheMethod));
                }

                var nodeType = new NodeType(nodeTypeId, nodeTypeName, itemType, valueBuilderId, keyBuilderId, properties, methodTypeCompiler, cacheMethod);

                // As a fallback, the card id is looked up from the definition id and the node
                // type's itemtype_id.
                if (string.IsNullOrEmpty(viewDefId))
                {
                    viewDefId = dataAccessLayer.GetGraphViewNodeCardId(gvdItem.getID(), itemTypeId);
                }
                var nodeDefinition = new GraphNodeDefinition(id, nodeType, viewDefId, startQueryItemObj, endQueryItemObj, extQueryRefPath, intQueryRefPath);
                nodes.Add(nodeDefinition);

                // Each node is registered under the alias of its start query item. If a later node
                // has the same alias, it replaces the earlier entry.
                if (queryDefinition != null)
                {
                    queryDefinition.NodeDefinitionsMapping[nodeDefinition.StartQueryItem.Alias] = nodeDefinition;
                }
            }

            return nodes;
        }

        /// <summary>
        /// Turns each gn_GraphViewConnector row into a GraphConnectorDefinition and links it into
        /// the Incoming/OutgoingConnectors lists of the nodes loaded before it. The view definition
        /// id is found the same way as for nodes, but there is no fallback, so it can stay empty.
        /// </summary>
        private static IList<GraphConnectorDefinition> LoadConnectors(Item gvdItem, IList<GraphNodeDefinition> nodes, ICacheItemType cacheItemType,
            IServerMethodTypeCompiler methodTypeCompiler, ICacheMethod cacheMethod, ParsedQueryDefinition queryDefinition)
        {
            IList<GraphConnectorDefinition> connectors = new List<GraphConnectorDefinition>();

            var connectorRelationships = gvdItem.getRelationships("gn_GraphViewConnector");
            for (int i = 0; i < connectorRelationships.getItemCount(); i++)
            {
                var connectorItem = connectorRelationships.getItemByIndex(i);

                var id = connectorItem.getID();

                var viewDefId = string.Empty;
                var viewDefinitionItem = connectorItem.getPropertyItem("connector_view_id");
                if (viewDefinitionItem != null)
                {
                    var viewTemplateRelationships = viewDefinitionItem.getRelationships("gn_ConnectorViewTemplate");
                    if (viewTemplateRelationships.getItemCount() > 0)
                    {
                        viewDefId = viewTemplateRelationships.getItemByIndex(0).getPropertyItem("related_id").getID();
                    }
                }

                var startQueryItem = connectorItem.getPropertyItem("start_query_item_id");
                QueryItem startQueryItemObj = null;
                ItemTypeInfo startQueryItemType = null;
                if (startQueryItem != null)
                {
                    startQueryItemObj = queryDefinition.QueryItemsByRefId[startQueryItem.getProperty("ref_id")];
                    // Besides the QueryItem, each end also resolves its ItemTypeInfo from the
                    // cache by the query item's ItemTypeId; these two values decide the connector
                    // type's item type below.
                    startQueryItemType = cacheItemType.GetItemType(CriteriaType.Id, startQueryItemObj.ItemTypeId);
                }

                var endQueryItem = connectorItem.getPropertyItem("end_query_item_id");
                QueryItem endQueryItemObj = null;
                ItemTypeInfo endQueryItemType = null;

                if (endQueryItem != null)
                {
                    endQueryItemObj = queryDefinition.QueryItemsByRefId[endQueryItem.getProperty("ref_id")];
                    endQueryItemType = cacheItemType.GetItemType(CriteriaType.Id, endQueryItemObj.ItemTypeId);
                }

                // The connector type gets an item type only when both ends compare equal. For
                // example, start and end resolving to the same ItemTypeInfo give that one, while
                // two different item types give null. When neither end has a query item, both are
                // null and so is the result.
                var itemType = startQueryItemType == endQueryItemType ? startQueryItemType : null;

                var intQueryRefPath = connectorItem.getProperty("int_query_reference_path");
                var connectorTypeItem = connectorItem.getPropertyItem("connector_type_id");
                var connectorTypeId = connectorTypeItem.getID();
                var connectorTypeName = connectorTypeItem.getProperty("name");
                var sourceEndPointId = connectorItem.getProperty("source_endpoint_id");
                var targetEndPointId = connectorItem.getProperty("target_endpoint_id");
                var valueBuilderId = connectorTypeItem.getProperty("value_builder_method_id");
                var keyBuilderId = connectorTypeItem.getProperty("key_builder_method_id");

                var propertyRelationships = connectorTypeItem.getRelationships("gn_ConnectorTypeProperty");
                IList<TypeProperty> properties = new List<TypeProperty>();
                for (int j = 0; j < propertyRelationships.getItemCount(); j++)
                {
                    var propertyItem = propertyRelationships.getItemByIndex(j);

                    var propertyName = propertyItem.getProperty("name");
                    var propertyTemplate = propertyItem.getProperty("value_template");
                    var propertyBuilderId = propertyItem.getProperty("value_builder_method_id");

                    properties.Add(new TypeProperty(propertyName, propertyTemplate, propertyBuilderId, methodTypeCompiler, cacheMethod));
                }
                var connectorType = new ConnectorType(connectorTypeId, connectorTypeName, itemType, valueBuilderId, keyBuilderId, properties, methodTypeCompiler, cacheMethod);
                // source_endpoint_id and target_endpoint_id hold gn_GraphViewNode ids. First
                // throws InvalidOperationException if no loaded node has that Id.
                var sourceNode = nodes.First(node => node.Id == sourceEndPointId);
                var targetNode = nodes.First(node => node.Id == targetEndPointId);
                var connectorDefinition = new GraphConnectorDefinition(id, connectorType, viewDefId, sourceNode, targetNode, startQueryItemObj, endQueryItemObj, intQueryRefPath);
                // A connector that starts and ends on the same node goes into only one of that
                // node's lists, so it is not listed there twice. With is_incoming equal to "1" it
                // goes into IncomingConnectors, and with any other value into OutgoingConnectors.
                // A connector between two different nodes is added to both sides.
                if (sourceEndPointId == targetEndPointId)
                {
                    var isIncoming = connectorItem.getProperty("is_incoming");
                    if (isIncoming == "1")
                    {
                        targetNode.IncomingConnectors.Add(connectorDefinition);
                    }
                    else
                    {
                        sourceNode.OutgoingConnectors.Add(connectorDefinition);
                    }
                }
                else
                {
                    sourceNode.OutgoingConnectors.Add(connectorDefinition);
                    targetNode.IncomingConnectors.Add(connectorDefinition);
                }

                connectors.Add(connectorDefinition);
            }

            return connectors;
        }
    }
}
