/*
 * Returns inherited server events for a single element taken from the request rather than for the
 * whole request document.
 */
using System.Xml;
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Core.ApplyItem;

[ItemAction("GetInheritedServerEvents")]
internal sealed class GetInheritedServerEventsActionHandler : IActionHandler
{
    private readonly IServerEvents _serverEvents;
    private readonly IErrorLookup _errorLookup;

    public GetInheritedServerEventsActionHandler(
        IServerEvents serverEvents,
        IErrorLookup errorLookup)
    {
        _serverEvents = serverEvents;
        _errorLookup = errorLookup;
    }

    public void Apply(XmlDocument inDom, XmlDocument outDom)
    {
        // _errorLookup is used only here, handed to the helper that selects the request item. Only
        // that element, not inDom, reaches GetInheritedServerEvents.
        XmlElement element = Soap.GetNotNullRequestItem(inDom, _errorLookup);
        _serverEvents.GetInheritedServerEvents(element, outDom);
    }
}
