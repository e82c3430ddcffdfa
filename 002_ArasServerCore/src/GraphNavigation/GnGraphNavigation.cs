/*
 * Builds a navigation graph and writes it as JSON into the response. After checking item_type and
 * item_ids, it loads the graph view definition named by definition and dispatches on case.
 * GetGraph fetches nodes up to the requested level. GetNeighbors reads item_ids as a JSON node key
 * and expands that node, following the connectors chosen from the connector items under
 * Relationships.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml;
using Aras.IOM;
using Aras.Server.Core;
using Aras.Server.Core.MethodInvocation.Compilers;

namespace Aras.Server.Core.GraphNavigation
{
  internal class GnGraphNavigation : IInternalMethod
  {
    private readonly ICacheItemType _cacheItemType;
    private readonly ICacheMethod _cacheMethod;
    private readonly IServerMethodTypeCompiler _methodTypeCompiler;
    private readonly IServerConnection _serverConnection;

    public GnGraphNavigation(
      ICacheItemType cacheItemType,
      ICacheMethod cacheMethod,
      IServerMethodTypeCompiler methodTypeCompiler,
      IServerConnection serverConnection)
    {
      _cacheItemType = cacheItemType;
      _cacheMethod = cacheMethod;
      _methodTypeCompiler = methodTypeCompiler;
      _serverConnection = serverConnection;
    }

    public void Main(XmlDocument inDom, XmlDocument outDom, object eventData)
    {
      var innovator = new Innovator(_serverConnection);

      Item inItem = innovator.getItemInDom(inDom);

      string itemType = inItem.getProperty("item_type");
      if (string.IsNullOrEmpty(itemType))
      {
        throw new InnovatorServerException("Item type has to be defined.");
      }

      string itemIds = inItem.getProperty("item_ids");
      if (string.IsNullOrEmpty(itemIds))
      {
        throw new InnovatorServerException("Item IDs have to be defined.");
      }

      string requestCase = inItem.getProperty("case");
      // A missing or non-numeric level becomes 0; for example "abc" gives 0 and "2" gives 2.
      int requestedLevel = int.TryParse(inItem.getProperty("level"), out int parsedLevel) ? parsedLevel : 0;

      DataAccessLayer dataAccessLayer = new DataAccessLayer(innovator);
      string definitionKey = inItem.getProperty("definition");
      GraphViewDefinition definition = GraphViewDefinitionLoader.LoadFromDatabase(
        innovator,
        _cacheItemType,
        _methodTypeCompiler,
        _cacheMethod,
        definitionKey);

      BusinessLogic businessLogic = new BusinessLogic(
        dataAccessLayer,
        _methodTypeCompiler,
        _cacheMethod,
        _cacheItemType);

      Graph graph;
      switch (requestCase)
      {
        case "GetGraph":
          graph = businessLogic.GetNodes(definition, itemType, itemIds, requestedLevel);
          break;
        case "GetNeighbors":
          NodeKey expandingNodeKey = NodeKey.FromJson(itemIds);
          // A connector item whose key is marked is_null='1' asks for every connector in its
          // direction; the counts per direction choose the branch below.
          int outgoingConnectorsCount = inItem.node.SelectNodes("Relationships/Item[@type='outgoing_connector']/key[@is_null='1']").Count;
          int incomingConnectorsCount = inItem.node.SelectNodes("Relationships/Item[@type='incoming_connector']/key[@is_null='1']").Count;

          // Null keys in both directions pass null as the connector keys.
          if (outgoingConnectorsCount > 0 && incomingConnectorsCount > 0)
          {
            graph = businessLogic.GetDescendantNodes(definition, expandingNodeKey, null);
          }
          else if (outgoingConnectorsCount > 0)
          {
            // Only outgoing null keys: every outgoing connector declared for the node is followed,
            // and explicitly listed incoming keys are not added.
            graph = businessLogic.GetDescendantNodes(
              definition,
              expandingNodeKey,
              GetNodeConnectorKeys(definition, expandingNodeKey, false));
          }
          else if (incomingConnectorsCount > 0)
          {
            graph = businessLogic.GetDescendantNodes(
              definition,
              expandingNodeKey,
              GetNodeConnectorKeys(definition, expandingNodeKey, true));
          }
          else
          {
            // No null keys: the keys parsed from each listed connector's JSON text are followed
            // exactly; no connector items give an empty list.
            graph = businessLogic.GetDescendantNodes(
              definition,
              expandingNodeKey,
              inItem.node.SelectNodes("Relationships/Item[(@type='outgoing_connector' or @type='incoming_connector')]/key")
                .OfType<XmlNode>()
                .Select(keyNode => ConnectorKey.FromJson(keyNode.InnerText))
                .ToList());
          }
          break;
        default:
          // A missing or unknown case throws, and the message quotes the received value.
          throw new NotSupportedException(string.Format(
            CultureInfo.InvariantCulture,
            @"""{0}"" case is not supported.",
            requestCase));
      }

      GraphToJsonSerializer.Serialize(Soap.MakeBordersImplementation(outDom), graph);
    }

    /// <summary>
    /// Builds connector keys for every incoming or outgoing connector of the node definition whose
    /// Id matches the expanding key's GraphViewNodeId. If no definition matches, it uses a default
    /// definition. If the view definition has no QueryDefinition, it returns null, and the caller
    /// passes that straight to GetDescendantNodes.
    /// </summary>
    private IList<ConnectorKey> GetNodeConnectorKeys(
      GraphViewDefinition gvd,
      NodeKey expandingNodeKey,
      bool isIncomingConnectors)
    {
      if (gvd.QueryDefinition == null)
      {
        return null;
      }

      GraphNodeDefinition graphNodeDefinition = gvd.Nodes.FirstOrDefault(definition => definition.Id == expandingNodeKey.GraphViewNodeId);
      if (graphNodeDefinition == null)
      {
        graphNodeDefinition = GraphNodeDefinition.CreateDefault(_methodTypeCompiler, _cacheMethod);
      }

      return (isIncomingConnectors
        ? graphNodeDefinition.IncomingConnectors
        : graphNodeDefinition.OutgoingConnectors)
        .Select(connector => new ConnectorKey
        {
          GraphViewConnectorId = connector.Id
        })
        .ToList();
    }
  }
}
