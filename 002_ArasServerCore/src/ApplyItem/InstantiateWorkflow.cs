using System.Xml;
using Aras.Mediator;
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Core.ApplyItem;

/// <summary>
/// Item action "instantiateWorkflow": the workflow service copies the workflow map into a process.
/// </summary>
[ItemAction("instantiateWorkflow")]
internal sealed record InstantiateWorkflow(XmlDocument InDom, XmlDocument OutDom) : IAction;

internal sealed class InstantiateWorkflowHandler(IWorkflow workflow) : IActionHandler<InstantiateWorkflow>
{
    public void Invoke(InstantiateWorkflow action) => workflow.InstantiateWorkflow(action.InDom, action.OutDom);
}
