/*
 * Routes the ApplyItem SOAP action through the mediator: the record carries the request and
 * response XML documents, and its handler passes both to the injected item-apply service.
 */
using Aras.Mediator;
using Aras.Server.Core.Abstractions.Internal;
using System.Xml;

namespace Aras.Server.Core.SoapActions;

[SoapAction("ApplyItem")]
internal sealed record ApplyItem(XmlDocument InDom, XmlDocument OutDom) : IAction;

internal sealed class ApplyItemHandler(IApplyItem applyItem) : IActionHandler<ApplyItem>
{
    private readonly IApplyItem _applyItem = applyItem;

    public void Invoke(ApplyItem action)
    {
        _applyItem.ApplyItem(action.InDom, action.OutDom);
    }
}
