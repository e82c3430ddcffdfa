using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;

namespace Aras.Server.Core;

/// <summary>
/// Per-transaction lock manager for merge keys, shared across transactions through a static table.
/// </summary>
internal class MergeSynchronizationMgr
{
    //This hashtable should be assigned for lock purpose. If lock argument is a string then it will be lock
    //on an interned version of a string that cause deadlock. See http://msdn.microsoft.com/en-us/library/b850dah8.aspx.
    private static readonly Hashtable SynchHash = [];
    private readonly TransactionInternal _parent;

    //Keys for which owned by this transaction.
    private readonly Dictionary<string, TransactionInternal> _txnOwned;
    /// <summary>
    /// Wait time in milliseconds (60 s) before the loop gives up and reports a possible deadlock.
    /// </summary>
    private const int DeadlockTimeout = 60000;

    internal MergeSynchronizationMgr(TransactionInternal txn)
    {
        _parent = txn;
        _txnOwned = new Dictionary<string, TransactionInternal>();
    }

    internal void Lock(string key)
    {
        DateTime startTime = DateTime.Now;

        // wait for the lock to be acquired.
        while (!_txnOwned.ContainsKey(key))
        {
            lock (SynchHash)
            {
                if (!SynchHash.Contains(key))
                {
                    SynchHash.Add(key, _parent);
                    _txnOwned.Add(key, null);
                }
            }
            if (!_txnOwned.ContainsKey(key))
            {
                // Yields the time slice and polls, rather than blocking on a wait handle.
                Thread.Sleep(0);
                if ((DateTime.Now - startTime).TotalMilliseconds > DeadlockTimeout)
                {
                    throw new Exception(string.Format(CultureInfo.InvariantCulture,
                        "Potential deadlock when trying to synchronize merge requests for item with key = {0}", key));
                }
            }
        }
    }

    /// <summary>
    /// Releases every key this transaction owns in the shared table; the owned list itself is left
    /// as it is.
    /// </summary>
    internal void Unlock()
    {
        foreach (var key in _txnOwned.Keys)
        {
            lock (SynchHash)
            {
                SynchHash.Remove(key);
            }
        }
    }
}
