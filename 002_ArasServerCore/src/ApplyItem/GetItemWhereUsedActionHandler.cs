/*
 * Handles getItemWhereUsed through IWhereUsed.GetItemWhereUsed. GetAffectedItemsActionHandler uses
 * the legacy member of the same service.
 */
using System.Xml;
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Core.ApplyItem;

[ItemAction("getItemWhereUsed")]
[SoapAction("GetItemWhereUsed")]
internal sealed class GetItemWhereUsedActionHandler : IActionHandler
{
    private readonly IWhereUsed _whereUsed;

    public GetItemWhereUsedActionHandler(IWhereUsed whereUsed)
    {
        _whereUsed = whereUsed;
    }

    public void Apply(XmlDocument inDom, XmlDocument outDom)
    {
        // The request and response documents pass through unchanged.
        _whereUsed.GetItemWhereUsed(inDom, outDom);
    }
}
