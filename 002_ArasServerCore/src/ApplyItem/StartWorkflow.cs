using System.Xml;
using Aras.Mediator;
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Core.ApplyItem;

/// <summary>
/// Item action "startWorkflow", passed to the workflow service.
/// </summary>
[ItemAction("startWorkflow")]
internal sealed record StartWorkflow(XmlDocument InDom, XmlDocument OutDom) : IAction;

internal sealed class StartWorkflowHandler(IWorkflow workflow) : IActionHandler<StartWorkflow>
{
    public void Invoke(StartWorkflow action) => workflow.StartWorkflow(action.InDom, action.OutDom);
}
