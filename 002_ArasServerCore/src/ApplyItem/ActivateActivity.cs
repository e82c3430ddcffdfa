using System.Xml;
using Aras.Mediator;
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Core.ApplyItem;

/// <summary>
/// Item action "ActivateActivity"; the workflow service reads only the request.
/// </summary>
[ItemAction("ActivateActivity")]
internal sealed record ActivateActivity(XmlDocument InDom, XmlDocument OutDom) : IAction;

internal sealed class ActivateActivityHandler(IWorkflow workflow) : IActionHandler<ActivateActivity>
{
    public void Invoke(ActivateActivity action) => workflow.ActivateActivity(action.InDom);
}
