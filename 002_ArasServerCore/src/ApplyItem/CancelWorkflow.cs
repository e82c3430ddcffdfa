using System.Xml;
using Aras.Mediator;
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Core.ApplyItem;

/// <summary>
/// Item action "CancelWorkflow", passed to the workflow service.
/// </summary>
[ItemAction("CancelWorkflow")]
internal sealed record CancelWorkflow(XmlDocument InDom, XmlDocument OutDom) : IAction;

internal sealed class CancelWorkflowHandler(IWorkflow workflow) : IActionHandler<CancelWorkflow>
{
    public void Invoke(CancelWorkflow action) => workflow.CancelWorkflow(action.InDom, action.OutDom);
}
