namespace Aras.Common
{
    internal interface IDistributedSynchronizer
    {
        object Acquire(AtomicAction action);
        void Release(AtomicAction action, object value);
        object GetLockObject(AtomicAction action);
        object ResetCache(string key);
    }
}
