/*
 * Builds a graph view definition's nodes, connectors and default view cards from the query
 * definition already assigned to it. Main checks the request; GenerateGvdFromQd then walks the
 * parsed query definition level by level from its root query item. The walk creates a node per
 * reached query item and a connector per outgoing reference, optionally folding a relationship
 * query item into one connector spanning two references. A query-item-to-node map and a per-name
 * connector counter are shared across the walk. Afterwards the root item type is linked to the
 * definition, and view cards are added per distinct item type if requested.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Xml;
using Aras.IOM;
using Aras.QueryBuilder;
using Aras.Server.Core.AccessControl.Mandatory;

namespace Aras.Server.Core.GraphNavigation;

/// <summary>
/// Represents "gn_GenerateGVDFromQD" method.
/// </summary>
/// <remarks>
/// A "gn_GenerateGVDFromQD" method generates Graph View with Nodes and Connectors from Query Definition.
///
/// Input parameters:
/// gvd_id - GUID of gn_GraphViewDefinition Item;
/// treat_relationship_as_connector - "0" or "1", default is "1"; describes if relationship Item between nodes on the graph should be visualized as a connector;
/// generate_default_view_cards - "0" or "1", default is "1"; describes if Default View Card should be generated;
/// </remarks>
internal class GnGenerateGVDFromQD : IInternalMethod
{
    /// <summary>
    /// Supplies item type metadata for the connector checks and for view card names.
    /// </summary>
    private readonly ICacheItemType _cacheItemType;
    /// <summary>
    /// Property metadata used when inspecting a relationship's source_id or related_id property.
    /// </summary>
    private readonly ICacheProperties _cacheProperties;
    private readonly Innovator _innovator;

    /// <summary>
    /// Initializes new instance of <see cref="GnGenerateGVDFromQD" />.
    /// </summary>
    /// <param name="cacheItemType">Implementation of <see cref="ICacheItemType"/>.</param>
    /// <param name="cacheProperties">Implementation of <see cref="ICacheProperties"/>.</param>
    /// <param name="serverConnection">Implementation of <see cref="IServerConnection"/>.</param>
    public GnGenerateGVDFromQD(ICacheItemType cacheItemType, ICacheProperties cacheProperties, IServerConnection serverConnection)
    {
        _cacheItemType = cacheItemType;
        _cacheProperties = cacheProperties;
        // Each instance builds its own Innovator over the given connection, and every item below
        // is created through it.
        _innovator = new Innovator(serverConnection);
    }

    /// <inheritdoc />
    /// <remarks>
    /// It is the responsibility of the client to make sure all input parameters are valid and no exceptions will be
    /// thrown during method execution.
    /// </remarks>
    public void Main(XmlDocument inDom, XmlDocument outDom, object eventData)
    {
        var requestedItem = _innovator.getItemInDom(inDom);
        // Both flags are on unless the value is exactly "0", so a missing or empty parameter
        // counts as "1".
        var treatRelationshipAsConnector = requestedItem.getProperty("treat_relationship_as_connector") != "0";
        var generateDefaultViewCards = requestedItem.getProperty("generate_default_view_cards") != "0";

        var graphViewDefinitionId = requestedItem.getProperty("gvd_id");
        if (string.IsNullOrEmpty(graphViewDefinitionId))
        {
            throw new InnovatorServerException("Graph View Definition id must be specified.");
        }

        var graphViewDefinitionItem = _innovator.getItemById("gn_GraphViewDefinition", graphViewDefinitionId);
        if (graphViewDefinitionItem is null)
        {
            throw new InnovatorServerException($"Graph View Definition with id {graphViewDefinitionId} not found.");
        }

        var graphViewDefinitionName = graphViewDefinitionItem.getProperty("name");

        // Generation refuses definitions that already have nodes, so nodes are never added twice
        // to one definition.
        if (graphViewDefinitionItem.getRelationships("gn_GraphViewNode").getItemCount() > 0)
        {
            throw new InnovatorServerException($"Graph View Definition [{graphViewDefinitionName}] already has GVN(s).");
        }

        var queryDefinitionId = graphViewDefinitionItem.getProperty("query_definition_id");
        if (string.IsNullOrEmpty(queryDefinitionId))
        {
            throw new InnovatorServerException($"Graph View Definition [{graphViewDefinitionName}] must have QD assigned.");
        }

        GenerateGvdFromQd(_innovator, queryDefinitionId, graphViewDefinitionId, graphViewDefinitionName,
            treatRelationshipAsConnector, generateDefaultViewCards, _cacheItemType, _cacheProperties);

        var docElem = Soap.MakeBordersImplementation(outDom);
        // The response holds the definition item as read before generation, not a fresh copy that
        // includes the new nodes.
        docElem.AppendChild(outDom.ImportNode(graphViewDefinitionItem.dom.DocumentElement, true));
    }

    private static void GenerateGvdFromQd(
        Innovator innovator,
        string queryDefinitionId,
        string graphViewDefinitionId,
        string graphViewDefinitionName,
        bool treatRelationshipAsConnector,
        bool generateDefaultViewCards,
        ICacheItemType cacheItemType,
        ICacheProperties cacheProperties)
    {
        // queryItemNodes maps each query item that has a node to that node's id; it starts with
        // the root and doubles as the visited set, so a query item reached twice gets one node.
        var parsedQueryDefinition = new ParsedQueryDefinition(GetQueryDefinitionItem(innovator, queryDefinitionId));
        var rootQueryItem = parsedQueryDefinition.RootQueryReference.ChildQueryItem;
        var queryItemNodes = new Dictionary<QueryItem, string>
        {
            { rootQueryItem, CreateNode(innovator, rootQueryItem, parsedQueryDefinition, graphViewDefinitionId, graphViewDefinitionName) }
        };

        // Breadth-first walk: each pass creates connectors from the current level, and only query
        // items that got a new node in that pass form the next level; the loop ends when a pass
        // creates no node.
        var queryItemIterationList = new List<QueryItem> { rootQueryItem };
        // Shared across all passes, so connectors between the same alias pair get increasing
        // suffixes.
        var connectorIndexes = new Dictionary<string, int>();

        while (queryItemIterationList.Count > 0)
        {
            var newQueryItemIterationList = new List<QueryItem>();
            foreach (var queryItem in queryItemIterationList)
            {
                newQueryItemIterationList.AddRange(CreateOutgoingConnectors(
                    innovator,
                    queryItem,
                    parsedQueryDefinition,
                    queryItemNodes,
                    graphViewDefinitionId,
                    graphViewDefinitionName,
                    treatRelationshipAsConnector,
                    connectorIndexes,
                    cacheItemType,
                    cacheProperties));
            }

            queryItemIterationList = newQueryItemIterationList;
        }

        // Registers the root item type with the definition and names the root node as its entry
        // point.
        var graphViewItemType = innovator.newItem("gn_GraphViewItemType", "add");
        graphViewItemType.setProperty("entry_graph_view_node_id", queryItemNodes[rootQueryItem]);
        graphViewItemType.setProperty("source_id", graphViewDefinitionId);
        graphViewItemType.setProperty("related_id", parsedQueryDefinition.RootQueryReference.ChildQueryItem.ItemTypeId);
        graphViewItemType.apply();

        if (generateDefaultViewCards)
        {
            var itemTypeIdsProperties = new Dictionary<string, HashSet<QueryItemProperty>>();
            // Only query items with nodes are visited, so a relationship folded into a connector
            // gets no view card.
            foreach (var (queryItem, _) in queryItemNodes)
            {
                // SelectProperties is replaced from the query item's qry_QueryItemSelectProperty
                // rows, keeping only property_name.
                queryItem.SelectProperties = new HashSet<QueryItemProperty>(
                    parsedQueryDefinition.QueryItemsMapping[queryItem].getRelationships("qry_QueryItemSelectProperty")
                        .Enumerate().Select(property => new QueryItemProperty
                        {
                            Name = property.getProperty("property_name"),
                            QueryItem = queryItem
                        }));

                // Properties of query items sharing one item type are merged into one set, so each
                // item type gets a single card.
                if (itemTypeIdsProperties.ContainsKey(queryItem.ItemTypeId))
                {
                    itemTypeIdsProperties[queryItem.ItemTypeId].UnionWith(queryItem.SelectProperties);
                }
                else
                {
                    itemTypeIdsProperties.Add(queryItem.ItemTypeId, new HashSet<QueryItemProperty>(queryItem.SelectProperties));
                }
            }

            foreach (var (itemTypeId, queryItemPropertyItems) in itemTypeIdsProperties)
            {
                // The card name is the item type's keyed name, then "_", then the definition name.
                var defaultCard = innovator.newItem("gn_GVDefaultCard", "add");
                defaultCard.setProperty("source_id", graphViewDefinitionId);
                defaultCard.setProperty("related_id", CreateViewCard(innovator,
                    cacheItemType.GetItemType(CriteriaType.Id, itemTypeId).KeyedName + "_" + graphViewDefinitionName,
                    queryItemPropertyItems));
                defaultCard.setProperty("itemtype_id", itemTypeId);
                defaultCard.apply();
            }
        }
    }

    /// <summary>
    /// Creates view card.
    /// </summary>
    /// <param name="innovator">Innovator instance.</param>
    /// <param name="viewCardName">View card name.</param>
    /// <param name="queryItemPropertyItems">View card properties.</param>
    /// <returns>gn_DefaultViewCard id.</returns>
    public static string CreateViewCard(Innovator innovator, string viewCardName, HashSet<QueryItemProperty> queryItemPropertyItems)
    {
        // Each property adds one 16-pixel row and a text cell bound to its name; both strings
        // start with a comma so they append after the fixed first row and icon cell in the
        // template.
        var rows = new StringBuilder();
        var cellArray = new StringBuilder();
        var propertyCount = queryItemPropertyItems.Count;
        for (var i = 0; i < propertyCount; i++)
        {
            // Property i lands in row i, column 1, so the first property shares row 0 with the
            // icon in column 0; order follows the set's enumeration order.
            var propertyName = queryItemPropertyItems.ElementAt(i).Name;
            rows.Append(",{\"height\": 16}");
            cellArray.AppendFormat(CultureInfo.InvariantCulture, @",
				{{
					""content"": ""text"",
					""content_binding"": ""{0}"",
					""col"": 1,
					""row"": {1},
					""style"": {{
						""font"": {{
							""size"": 11,
							""family"": ""Tahoma"",
							""weight"": ""normal"",
							""color"": ""#777777""
						}}
					}}
				}}", propertyName, i);
        }

        var viewCard = innovator.newItem("gn_ViewCard", "add");
        viewCard.setProperty("name", viewCardName);
        // Height is 40 plus 16 per property, so three properties give 88, and the row list holds
        // one more entry than there are properties.
        viewCard.setProperty("template_definition", string.Format(CultureInfo.InvariantCulture, @"
{{
	""container"":{{
		""type"":""grid"",
		""style"":{{
			""width"":180,
			""height"":{0},
			""color"": ""#F7F7F7"",
			""padding"": 12,
			""rows"": [{{""height"": 16}}{1}],
			""cols"": [{{""width"": 22}},{{""width"": 140}}],
			""border"": {{
				""width"": 1,
				""color"": ""#555555"",
				""cornerRadius"": 2,
				""shadow"": {{
					""horizontal"": 1,
					""vertical"": 2,
					""color"": ""#000000"",
					""opacity"": 0.4
				}}
			}},
			""cells"": [
				{{
					""content"": ""image"",
					""content_binding"": ""icon"",
					""col"": 0,
					""row"": 0
				}}{2}]
		}}
	}}
}}", 40 + propertyCount * 16, rows, cellArray));

        // Returns the id of the newly added gn_ViewCard, which the caller stores as the default
        // card's related_id.
        return viewCard.apply().getID();
    }

    private static string CreateNode(Innovator innovator,
        QueryItem queryItem,
        ParsedQueryDefinition queryDefinition,
        string gvdId,
        string gvdName)
    {
        // add node type
        var nodeType = innovator.newItem("gn_NodeType", "add");
        // The node type name is the query item alias joined to the definition name: alias Part and
        // definition G1 give Part_G1.
        nodeType.setProperty("name", GetNodeName(queryItem, gvdName));
        nodeType.setProperty("itemtype_id", queryItem.ItemTypeId);

        // Every node type gets type and icon properties first, then one property per selected
        // query item property.
        var propItem = innovator.newItem("gn_NodeTypeProperty", "add");
        propItem.setProperty("name", "type");
        propItem.setProperty("value_template", "{@type}");
        nodeType.addRelationship(propItem);

        propItem = innovator.newItem("gn_NodeTypeProperty", "add");
        propItem.setProperty("name", "icon");
        propItem.setProperty("value_template", "{@icon}");
        nodeType.addRelationship(propItem);

        var property = queryDefinition.QueryItemsMapping[queryItem];
        var selectProperties = property.getRelationships("qry_QueryItemSelectProperty");
        for (int selectPropertyNumber = 0;
             selectPropertyNumber < selectProperties.getItemCount();
             selectPropertyNumber++)
        {
            var propertyName = selectProperties.getItemByIndex(selectPropertyNumber).getProperty("property_name");
            // The value template wraps the property name in braces, so selecting name yields
            // {name}.
            var newlyAddedProp = "{" + propertyName + "}";

            propItem = innovator.newItem("gn_NodeTypeProperty", "add");
            propItem.setProperty("name", propertyName);
            propItem.setProperty("value_template", newlyAddedProp);
            nodeType.addRelationship(propItem);
        }

        // Start and end both point at this query item's id, since a node covers a single query
        // item; both reference paths stay null.
        var parseQdItemId = property.getID();

        // add node
        var node = innovator.newItem("gn_GraphViewNode", "add");
        node.setProperty("source_id", gvdId);
        node.setProperty("start_query_item_id", parseQdItemId);
        node.setProperty("end_query_item_id", parseQdItemId);
        node.setProperty("ext_query_reference_path", null);
        node.setProperty("int_query_reference_path", null);
        // The node type is attached as a property item, so it is added together with the node in
        // this one apply.
        node.setPropertyItem("node_type_id", nodeType);
        var addedNode = node.apply();

        return addedNode.getID();
    }

    private static Item GetQueryDefinitionItem(Innovator innovatorInstance, string itemId)
    {
        var queryDefinition = innovatorInstance.newItem("qry_QueryDefinition", "get");
        queryDefinition.setAttribute("id", itemId);
        // The query definition is fetched two levels deep and applied through the
        // qry_SetIsReferencingItem method; the result feeds ParsedQueryDefinition.
        queryDefinition.setAttribute("levels", "2");
        queryDefinition.setProperty("is_to_get_item_from_server", "1");
        var qd = queryDefinition.apply("qry_SetIsReferencingItem");

        return qd;
    }

    private static List<QueryItem> CreateOutgoingConnectors(
        Innovator innovator,
        QueryItem sourceNodeQueryItem,
        ParsedQueryDefinition queryDefinition,
        IDictionary<QueryItem, string> queryItemNodes,
        string gvdId,
        string gvdName,
        bool treatRelationshipAsConnector,
        IDictionary<string, int> connectorIndexes,
        ICacheItemType cacheItemType,
        ICacheProperties cacheProperties)
    {
        var result = new List<QueryItem>();
        // All references are filtered for the source query item as parent, so each call scans the
        // full reference set.
        foreach (var outgoingReference in queryDefinition.QueryReferencesMapping.Keys
                     .Where(queryReference => queryReference.ParentQueryItem == sourceNodeQueryItem))
        {
            var targetNodeQueryItem = outgoingReference.ChildQueryItem;
            var queryReferences = new List<QueryReference> { outgoingReference };

            // When the child is a qualifying relationship, its single outgoing reference is
            // appended and the connector skips over it, ending at the item beyond.
            if (treatRelationshipAsConnector && CanBeConnector(queryDefinition, targetNodeQueryItem, cacheItemType, cacheProperties))
            {
                queryReferences.Add(targetNodeQueryItem.OutgoingReferences[0]);
            }

            targetNodeQueryItem = queryReferences.Last().ChildQueryItem;

            // A target that already has a node is only connected, not queued again, which keeps
            // cycles in the query definition from looping the walk.
            if (!queryItemNodes.TryGetValue(targetNodeQueryItem, out var childNodeId))
            {
                childNodeId = CreateNode(innovator, targetNodeQueryItem, queryDefinition, gvdId, gvdName);
                queryItemNodes[targetNodeQueryItem] = childNodeId;
                result.Add(targetNodeQueryItem);
            }

            var connectorType = GetConnectorName(sourceNodeQueryItem, targetNodeQueryItem, gvdName, connectorIndexes);

            var cnctrType = innovator.newItem("gn_ConnectorType", "add");
            cnctrType.setProperty("name", connectorType);

            string startQueryItemId;
            string endQueryItemId;

            // For a two-reference path the first child and the last parent are the same
            // relationship query item, so start and end both carry its id; a direct reference
            // leaves both null.
            if (queryReferences.Count > 1)
            {
                var firstQueryItem = queryReferences.First().ChildQueryItem;
                var lastQueryItem = queryReferences.Last().ParentQueryItem;

                startQueryItemId = queryDefinition.QueryItemsMapping[firstQueryItem].getID();
                endQueryItemId = queryDefinition.QueryItemsMapping[lastQueryItem].getID();
            }
            else
            {
                endQueryItemId = null;
                startQueryItemId = null;
            }

            var connector = innovator.newItem("gn_GraphViewConnector", "add");
            connector.setProperty("source_id", gvdId);
            // A referencing reference reverses direction: the child node becomes the source
            // endpoint and is_incoming is "1".
            connector.setProperty("source_endpoint_id", outgoingReference.IsReferencingItem ? childNodeId : queryItemNodes[sourceNodeQueryItem]);
            connector.setProperty("target_endpoint_id", outgoingReference.IsReferencingItem ? queryItemNodes[sourceNodeQueryItem] : childNodeId);
            connector.setProperty("start_query_item_id", startQueryItemId);
            connector.setProperty("end_query_item_id", endQueryItemId);
            // The path joins the references' ref ids with "/", for example r1 alone, or r1/r2 when
            // a relationship is folded in.
            connector.setProperty("int_query_reference_path", string.Join("/", queryReferences.Select(queryReference => queryReference.RefId)));
            connector.setPropertyItem("connector_type_id", cnctrType);
            connector.setProperty("is_incoming", outgoingReference.IsReferencingItem ? "1" : "0");
            connector.apply();
        }

        return result;
    }

    private static bool CanBeConnector(ParsedQueryDefinition queryDefinition,
        QueryItem targetNodeQueryItem,
        ICacheItemType cacheItemType,
        ICacheProperties cacheProperties)
    {
        var itemTypeInfo = cacheItemType.GetItemType(CriteriaType.Id, targetNodeQueryItem.ItemTypeId);
        // A relationship query item with zero or several outgoing references never becomes a
        // connector.
        var outgoingReference = targetNodeQueryItem.OutgoingReferences.Count == 1
            ? targetNodeQueryItem.OutgoingReferences.First()
            : null;

        if (itemTypeInfo.IsRelationship && (outgoingReference is not null))
        {
            // Every incoming reference must join id to related_id when referencing, or id to
            // source_id otherwise, and at least one incoming reference must point the same way as
            // the outgoing one.
            var incomingReferencesValid =
                targetNodeQueryItem.IncomingReferences.All(incomingReference =>
                    queryDefinition.QueryReferencesConditionsData[incomingReference]
                        .TryGetValue("propertyPairs", out var element)
                    && (element as Dictionary<string, string>).Any(pair => incomingReference.IsReferencingItem
                        ? pair is { Key: "id", Value: "related_id" }
                        : pair is { Key: "id", Value: "source_id" }))
                && targetNodeQueryItem.IncomingReferences.Any(incomingReference =>
                    outgoingReference.IsReferencingItem == incomingReference.IsReferencingItem);

            if (incomingReferencesValid)
            {
                // Picks the relationship side that should hold the far item: source_id when the
                // outgoing reference is referencing, related_id otherwise.
                var outgoingReferenceInSourceSide = outgoingReference.IsReferencingItem
                    ? "source_id"
                    : "related_id";

                var relObjProperty = itemTypeInfo.GetProperty(cacheProperties, outgoingReferenceInSourceSide);

                // That property must be item-typed with a non-empty data source; anything else
                // rejects the fold.
                if (relObjProperty is
                    {
                        DataType: InnovatorDataType.item_, DataSource: not null and not ""
                    } itemProperty)
                {
                    var itemTypeId = itemProperty.DataSource;
                    var sourceItemTypeInfo = cacheItemType.GetItemType(CriteriaType.Id, itemTypeId);
                    var targetNodeQueryItemTypeId = outgoingReference.ChildQueryItem.ItemTypeId;

                    // Accepts when the far query item's type equals the data source type or
                    // appears among that type's MorphaeRelatedIds.
                    return targetNodeQueryItemTypeId == itemTypeId ||
                           sourceItemTypeInfo.MorphaeRelatedIds.Contains(targetNodeQueryItemTypeId);
                }
            }
        }

        return false;
    }

    private static string GetNodeName(QueryItem queryItem, string gvdName)
    {
        return queryItem.Alias + "_" + gvdName;
    }

    private static string GetConnectorName(
        QueryItem sourceNodeQueryItem,
        QueryItem targetNodeQueryItem,
        string gvdName,
        IDictionary<string, int> connectorIndexes)
    {
        var prefixConnectorName = sourceNodeQueryItem.Alias + "_" + targetNodeQueryItem.Alias + "_" + gvdName;

        // Each name prefix keeps its own counter starting at 1, so two connectors from alias A to
        // alias B in G1 become A_B_G1_1 and A_B_G1_2.
        if (!connectorIndexes.TryGetValue(prefixConnectorName, out var connectorIndex))
        {
            connectorIndex = 0;
        }

        connectorIndex += 1;
        connectorIndexes[prefixConnectorName] = connectorIndex;
        var connectorName = prefixConnectorName + "_" + connectorIndex;
        return connectorName;
    }
}
