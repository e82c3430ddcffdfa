/*
 * Answers getAffectedItems through IWhereUsed.GetItemWhereUsedLegacy.
 */
using System.Xml;
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Core.ApplyItem;

[ItemAction("getAffectedItems")]
[SoapAction("GetAffectedItems")]
internal sealed class GetAffectedItemsActionHandler : IActionHandler
{
    private readonly IWhereUsed _whereUsed;

    public GetAffectedItemsActionHandler(IWhereUsed whereUsed)
    {
        _whereUsed = whereUsed;
    }

    public void Apply(XmlDocument inDom, XmlDocument outDom)
    {
        // GetItemWhereUsedActionHandler calls GetItemWhereUsed on the same service instead.
        _whereUsed.GetItemWhereUsedLegacy(inDom, outDom);
    }
}
