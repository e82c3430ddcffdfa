using System.Xml;
using Aras.Mediator;
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Core.ApplyItem;

/// <summary>
/// Item action "getItemNextStates": the next states of the item, through ILifecycle.
/// </summary>
[ItemAction("getItemNextStates")]
internal sealed record GetItemNextStates(XmlDocument InDom, XmlDocument OutDom) : IAction;

internal sealed class GetItemNextStatesHandler(ILifecycle lifecycle) : IActionHandler<GetItemNextStates>
{
    public void Invoke(GetItemNextStates action) => lifecycle.GetItemNextStates(action.InDom, action.OutDom);
}
