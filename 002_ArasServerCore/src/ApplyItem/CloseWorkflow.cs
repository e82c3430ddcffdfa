using System.Xml;
using Aras.Mediator;
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Core.ApplyItem;

/// <summary>
/// Item action "closeWorkflow", passed to the workflow service.
/// </summary>
[ItemAction("closeWorkflow")]
internal sealed record CloseWorkflow(XmlDocument InDom, XmlDocument OutDom) : IAction;

internal sealed class CloseWorkflowHandler(IWorkflow workflow) : IActionHandler<CloseWorkflow>
{
    public void Invoke(CloseWorkflow action) => workflow.CloseWorkflow(action.InDom, action.OutDom);
}
