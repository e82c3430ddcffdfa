/*
 * Handles the GenerateRelationshipsTabbar SOAP action by forwarding the request and response
 * documents unchanged to the grid service, which writes its result into outDom.
 */
using System.Xml;
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Core.SoapActions
{
  [SoapAction("GenerateRelationshipsTabbar")]
  internal sealed class GenerateRelationshipsTabbarSoapAction : IActionHandler
  {
    private readonly IGetItemGrid _getItemGrid;

    public GenerateRelationshipsTabbarSoapAction(IGetItemGrid getItemGrid)
    {
      _getItemGrid = getItemGrid;
    }

    public void Apply(XmlDocument inDom, XmlDocument outDom)
    {
      _getItemGrid.GenerateRelationshipsTabbar(inDom, outDom);
    }
  }
}
