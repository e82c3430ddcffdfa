/*
 * Defines the "EvaluateActivity" item action as a record of request and response documents. Its
 * handler passes both documents unchanged to the injected workflow service.
 */
using System.Xml;
using Aras.Mediator;
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Core.ApplyItem;

/// <summary>
/// Item action "EvaluateActivity", passed to the workflow service.
/// </summary>
[ItemAction("EvaluateActivity")]
internal sealed record EvaluateActivity(XmlDocument InDom, XmlDocument OutDom) : IAction;

internal sealed class EvaluateActivityHandler(IWorkflow workflow) : IActionHandler<EvaluateActivity>
{
    public void Invoke(EvaluateActivity action) => workflow.EvaluateActivity(action.InDom, action.OutDom);
}
