using System.Xml;
using Aras.Mediator;

namespace Aras.Server.Core.ApplyItem;

/// <summary>
/// This is an item action only; the AddHistory action writes the history entry and fills the response.
/// </summary>
[ItemAction("AddHistory")]
internal sealed class AddHistoryActionHandler : IActionHandler
{
    private readonly IActionProcessor _actionProcessor;

    public AddHistoryActionHandler(IActionProcessor actionProcessor)
    {
        _actionProcessor = actionProcessor;
    }

    public void Apply(XmlDocument inDom, XmlDocument outDom)
    {
        _actionProcessor.Process(new AddHistory(inDom, outDom));
    }
}
