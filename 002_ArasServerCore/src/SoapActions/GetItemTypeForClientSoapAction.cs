/*
 * Handles the GetItemTypeForClient SOAP action by forwarding the request and response documents
 * unchanged to the item type module, which writes its result into outDom.
 */
using System.Xml;
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Core.SoapActions
{
  [SoapAction("GetItemTypeForClient")]
  internal sealed class GetItemTypeForClientSoapAction : IActionHandler
  {
    private readonly IItemTypeModule _itemTypeModule;

    public GetItemTypeForClientSoapAction(IItemTypeModule itemTypeModule)
    {
      _itemTypeModule = itemTypeModule;
    }

    public void Apply(XmlDocument inDom, XmlDocument outDom)
    {
      _itemTypeModule.GetItemTypeForClient(inDom, outDom);
    }
  }
}
