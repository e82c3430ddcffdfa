using System.Xml;
using Aras.Mediator;
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Core.ApplyItem;

/// <summary>
/// Item action "BuildProcessReport"; the workflow service writes the report into OutDom.
/// </summary>
[ItemAction("BuildProcessReport")]
internal sealed record BuildProcessReport(XmlDocument InDom, XmlDocument OutDom) : IAction;

internal sealed class BuildProcessReportHandler(IWorkflow workflow) : IActionHandler<BuildProcessReport>
{
    public void Invoke(BuildProcessReport action) => workflow.BuildProcessReport(action.InDom, action.OutDom);
}
