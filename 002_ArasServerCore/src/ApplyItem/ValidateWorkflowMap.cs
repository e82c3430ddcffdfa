using System.Xml;
using Aras.Mediator;
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Core.ApplyItem;

/// <summary>
/// Item action "ValidateWorkflowMap"; the workflow service checks the map and writes its result into OutDom.
/// </summary>
[ItemAction("ValidateWorkflowMap")]
internal sealed record ValidateWorkflowMap(XmlDocument InDom, XmlDocument OutDom) : IAction;

internal sealed class ValidateWorkflowMapHandler(IWorkflow workflow) : IActionHandler<ValidateWorkflowMap>
{
    public void Invoke(ValidateWorkflowMap action) => workflow.ValidateWorkflowMap(action.InDom, action.OutDom);
}
