/*
 * Pairs the skip item action, also exposed as the SkipItem SOAP action, with a handler that passes
 * both documents to the skip-item module.
 */
namespace Aras.Server.Core.ApplyItem;

using Aras.Mediator;
using Aras.Server.Core.Abstractions.Internal;
using System.Xml;

[ItemAction("skip")]
[SoapAction("SkipItem")]
internal sealed record SkipItem(XmlDocument InDom, XmlDocument OutDom) : IAction;

internal sealed class SkipItemHandler(ISkipItemModule skipItem) : IActionHandler<SkipItem>
{
    public void Invoke(SkipItem action)
    {
        skipItem.SkipItem(action.InDom, action.OutDom);
    }
}
