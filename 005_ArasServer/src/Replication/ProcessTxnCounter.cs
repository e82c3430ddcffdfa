/*
 * Transaction tally, starting at zero, that a QueueProcessingCycle passes to every pass.
 */
namespace Aras.Server.Replication
{
    internal class ProcessTxnCounter
    {
        private int _procTxnCount;
        internal void Increment()
        {
            _procTxnCount++;
        }
        internal int GetCount()
        {
            return _procTxnCount;
        }
    }
}
