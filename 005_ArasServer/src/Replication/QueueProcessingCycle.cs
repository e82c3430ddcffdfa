using Aras.Mediator;
using System.Xml;

namespace Aras.Server.Replication;

public class QueueProcessingCycle
{
    private readonly IActionProcessor _actionProcessor;
    private readonly ReplicationQueueParameters? _queueParameters;
    /// <summary>
    /// There is one counter per cycle, so counts add up across every ProcessManual call on the same
    /// instance.
    /// </summary>
    private readonly ProcessTxnCounter _txnCounter = new();

    internal QueueProcessingCycle(IActionProcessor actionProcessor, XmlDocument inDom)
    {
        _actionProcessor = actionProcessor;
        // Settings are read once, at construction, and may be null; later passes reuse them.
        _queueParameters = actionProcessor.Process(new GetQueueParameters(inDom));
    }


    /// <summary>
    /// Processes the queue once for the agent's replication task (ProcessReplicationQueue), which
    /// calls it on its schedule: only transactions whose time has come are sent.
    /// </summary>
    /// <param name="outDom">Will be modified to contain result</param>
    internal void Process(XmlDocument outDom)
    {
        _actionProcessor.Process(new Process(outDom, _txnCounter, _queueParameters));
    }

    /// <summary>
    /// Processes the queue only once, e.g. a call from the client
    /// </summary>
    /// <param name="outDom">outDom which can be null. Will be modified to contain result</param>
    public void ProcessManual(ref XmlDocument outDom)
    {
        // Because outDom is passed by ref, the caller gets back the new document created here.
        outDom ??= Server.Core.BaseXml.CreateNewXMLDocument();

        _actionProcessor.Process(new Process(outDom, _txnCounter, _queueParameters, true));
    }
}
