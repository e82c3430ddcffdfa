/*
 * Handles only the GetItemRepeatConfig item action; no SOAP or relationship action name is
 * declared for it.
 */
using System.Xml;
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Core.ApplyItem;

[ItemAction("GetItemRepeatConfig")]
internal sealed class GetItemRepeatConfigActionHandler : IActionHandler
{
    private readonly IGetItemRepeatConfigModule _getItemRepeatConfig;

    public GetItemRepeatConfigActionHandler(IGetItemRepeatConfigModule getItemRepeatConfig)
    {
        _getItemRepeatConfig = getItemRepeatConfig;
    }

    public void Apply(XmlDocument inDom, XmlDocument outDom)
    {
        // inDom and outDom go straight to the repeat-config module, with no preprocessing in the
        // handler.
        _getItemRepeatConfig.GetItemRepeatConfig(inDom, outDom);
    }
}
