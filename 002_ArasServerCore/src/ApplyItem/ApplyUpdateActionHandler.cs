/*
 * Forwards ApplyUpdate requests unchanged to IApplyUpdate.
 */
using System.Xml;
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Core.ApplyItem;

[ItemAction("ApplyUpdate")]
[SoapAction("ApplyUpdate", CheckSecurity = true)]
internal sealed class ApplyUpdateActionHandler : IActionHandler
{
    private readonly IApplyUpdate _applyUpdate;

    public ApplyUpdateActionHandler(IApplyUpdate applyUpdate)
    {
        _applyUpdate = applyUpdate;
    }

    public void Apply(XmlDocument inDom, XmlDocument outDom)
    {
        _applyUpdate.Apply(inDom, outDom);
    }
}
