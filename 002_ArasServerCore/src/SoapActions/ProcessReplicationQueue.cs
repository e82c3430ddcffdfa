using System.Xml;
using Aras.Mediator;

namespace Aras.Server.Core.SoapActions;

/// <summary>
/// Bound to "ProcessReplicationQueue", the agent's scheduled call: one queue pass with the
/// settings of InDom, its result written into OutDom.
/// </summary>
[SoapAction("ProcessReplicationQueue")]
internal sealed record ProcessReplicationQueue(XmlDocument InDom, XmlDocument OutDom) : IAction;

internal sealed class ProcessReplicationQueueHandler(IQueueProcessingModule queueProcessingModule) : IActionHandler<ProcessReplicationQueue>
{
    public void Invoke(ProcessReplicationQueue action)
    {
        queueProcessingModule.GetQueueProcessingCycle(action.InDom).Process(action.OutDom);
    }
}
