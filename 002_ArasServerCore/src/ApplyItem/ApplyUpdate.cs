/*
 * Carries an update request as a pair of XML documents and hands it to an injected IApplyUpdate
 * service, which gets InDom as input and OutDom for output. The handler holds no state besides
 * that service.
 */
using System.Xml;
using Aras.Mediator;
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Core.ApplyItem;

[ItemActionAttribute("ApplyUpdate")]
[SoapActionAttribute("ApplyUpdate", CheckSecurity = true)]
internal sealed record ApplyUpdate : IAction
{
    public ApplyUpdate(XmlDocument InDom, XmlDocument OutDom)
    {
        this.InDom = InDom;
        this.OutDom = OutDom;
    }

    public XmlDocument InDom { get; init; }

    public XmlDocument OutDom { get; init; }

    public void Deconstruct(out XmlDocument InDom, out XmlDocument OutDom)
    {
        InDom = this.InDom;
        OutDom = this.OutDom;
    }
}

internal sealed class ApplyUpdateHandler : IActionHandler<ApplyUpdate>
{
    private readonly IApplyUpdate _applyUpdate;

    public ApplyUpdateHandler(IApplyUpdate applyUpdate)
    {
        _applyUpdate = applyUpdate;
    }

    public void Invoke(ApplyUpdate action) => _applyUpdate.Apply(action.InDom, action.OutDom);
}
