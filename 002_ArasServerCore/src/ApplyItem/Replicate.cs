using System.Xml;
using Aras.Mediator;
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Core.ApplyItem;

/// <summary>
/// Item action "replicate": the replication request processor turns the request into replication jobs.
/// </summary>
[ItemAction("replicate")]
internal sealed record Replicate(XmlDocument InDom, XmlDocument OutDom) : IAction;

internal sealed class ReplicateHandler(Aras.Server.Replication.IRequestProcessor requestProcessor) : IActionHandler<Replicate>
{
    public void Invoke(Replicate action) => requestProcessor.Process(action.InDom);
}
