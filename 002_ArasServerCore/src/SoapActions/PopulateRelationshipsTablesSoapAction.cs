/*
 * Handles the PopulateRelationshipsTables SOAP action by forwarding the request and response
 * documents unchanged to the grid service, which writes its result into outDom.
 */
using System.Xml;
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Core.SoapActions
{
  [SoapAction("PopulateRelationshipsTables")]
  internal sealed class PopulateRelationshipsTablesSoapAction : IActionHandler
  {
    private readonly IGetItemGrid _getItemGrid;

    public PopulateRelationshipsTablesSoapAction(IGetItemGrid getItemGrid)
    {
      _getItemGrid = getItemGrid;
    }

    public void Apply(XmlDocument inDom, XmlDocument outDom)
    {
      _getItemGrid.PopulateRelationshipsTables(inDom, outDom);
    }
  }
}
