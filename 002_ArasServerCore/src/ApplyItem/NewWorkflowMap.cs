using System.Xml;
using Aras.Mediator;
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Core.ApplyItem;

/// <summary>
/// Item action "New Workflow Map"; the workflow service writes a new map into OutDom.
/// </summary>
[ItemAction("New Workflow Map")]
internal sealed record NewWorkflowMap(XmlDocument InDom, XmlDocument OutDom) : IAction;

internal sealed class NewWorkflowMapHandler(IWorkflow workflow) : IActionHandler<NewWorkflowMap>
{
    public void Invoke(NewWorkflowMap action) => workflow.NewWorkflowMap(action.OutDom);
}
