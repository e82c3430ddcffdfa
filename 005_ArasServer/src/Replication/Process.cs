/*
 * Mediator action describing one queue pass: the document to fill, a transaction counter, optional
 * queue parameters and a manual flag.
 */
using System;
using System.Xml;
using Aras.Mediator;

namespace Aras.Server.Replication;

internal sealed record Process : IAction
{
    internal XmlDocument OutDom { get; init; }
    internal ProcessTxnCounter? TxnCounter { get; init; }
    internal ReplicationQueueParameters? ReplicationQueueParameters { get; init; }
    internal bool IsManual { get; init; }

    public Process(
        XmlDocument outDom,
        ProcessTxnCounter? txnCounter,
        ReplicationQueueParameters? replicationQueueParameters,
        bool isManual = false)
    {
        // Rejects a null result document up front, while the counter and parameters may be null.
        ArgumentNullException.ThrowIfNull(outDom, nameof(outDom));
        OutDom = outDom;
        TxnCounter = txnCounter;
        ReplicationQueueParameters = replicationQueueParameters;
        IsManual = isManual;
    }
}
