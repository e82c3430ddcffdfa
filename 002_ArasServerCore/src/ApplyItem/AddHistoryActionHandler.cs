using System.Xml;
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Core.ApplyItem;

/// <summary>
/// This is an item action only; the change tracker writes the history entry and fills the response.
/// </summary>
[ItemAction("AddHistory")]
internal sealed class AddHistoryActionHandler : IActionHandler
{
    private readonly IChangeTracker _changeTracker;

    public AddHistoryActionHandler(IChangeTracker changeTracker)
    {
        _changeTracker = changeTracker;
    }

    public void Apply(XmlDocument inDom, XmlDocument outDom)
    {
        _changeTracker.AddHistory(inDom, outDom);
    }
}
