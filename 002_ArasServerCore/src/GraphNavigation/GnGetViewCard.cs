/*
 * Returns a view card for an item type. The item type comes from item_type_id or, if that is
 * empty, from the node type of the gvn graph view node. The card is loaded through DataAccessLayer
 * together with gvd_id, and its document element is copied into the response body.
 */
using System.Xml;
using Aras.IOM;
using Aras.Server.Core;

namespace Aras.Server.Core.GraphNavigation
{
  internal class GnGetViewCard : IInternalMethod
  {
    private readonly IServerConnection _serverConnection;

    public GnGetViewCard(IServerConnection serverConnection)
    {
      this._serverConnection = serverConnection;
    }

    public void Main(XmlDocument inDom, XmlDocument outDom, object eventData)
    {
      var innovator = new Innovator(_serverConnection);

      Item inItem = innovator.getItemInDom(inDom);
      string viewCardDefinitionId = inItem.getProperty("gvd_id");
      string itemTypeId = inItem.getProperty("item_type_id");

      if (string.IsNullOrEmpty(itemTypeId))
      {
        // If gvn or its node type is absent, graphNodeId stays null and the check below throws.
        string graphNodeId = inItem.getPropertyItem("gvn")?.getProperty("node_type_id");
        if (!string.IsNullOrEmpty(graphNodeId))
        {
          itemTypeId = innovator.getItemById("gn_NodeType", graphNodeId)?.getProperty("itemtype_id");
        }
      }

      if (string.IsNullOrEmpty(itemTypeId))
      {
        throw new InnovatorServerException("Either ItemType id or Graph View Node should be specified.");
      }

      Item viewCard = new DataAccessLayer(innovator).GetViewCard(viewCardDefinitionId, itemTypeId);
      if (viewCard == null)
      {
        throw new InnovatorServerException("No View Card items found.");
      }

      var result = Soap.MakeBordersImplementation(outDom);
      result.AppendChild(outDom.ImportNode(viewCard.dom.DocumentElement, true));
    }
  }
}
