/*
 * Serves the "GetInheritedServerEvents" item action. The handler takes the request item from the
 * input document, passing the error lookup along, and then has the server-events service write
 * that item's inherited events into the output document.
 */
using System.Xml;

using Aras.Mediator;
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Core.ApplyItem;

[ItemAction("GetInheritedServerEvents")]
internal sealed record GetInheritedServerEvents(XmlDocument InDom, XmlDocument OutDom) : IAction;

internal sealed class GetInheritedServerEventsHandler(IServerEvents serverEvents, IErrorLookup errorLookup)
    : IActionHandler<GetInheritedServerEvents>
{
    private readonly IServerEvents serverEvents = serverEvents;
    private readonly IErrorLookup errorLookup = errorLookup;

    public void Invoke(GetInheritedServerEvents action)
    {
        var item = Soap.GetNotNullRequestItem(action.InDom, errorLookup);
        serverEvents.GetInheritedServerEvents(item, action.OutDom);
    }
}
