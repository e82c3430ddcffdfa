/*
 * Handles the GenerateParametersGrid SOAP action by forwarding the request and response documents
 * unchanged to the grid service, which writes its result into outDom.
 */
using System.Xml;
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Core.SoapActions
{
  [SoapAction("GenerateParametersGrid")]
  internal sealed class GenerateParametersGridSoapAction : IActionHandler
  {
    private readonly IGetItemGrid _getItemGrid;

    public GenerateParametersGridSoapAction(IGetItemGrid getItemGrid)
    {
      _getItemGrid = getItemGrid;
    }

    public void Apply(XmlDocument inDom, XmlDocument outDom)
    {
      _getItemGrid.GenerateParametersGrid(inDom, outDom);
    }
  }
}
