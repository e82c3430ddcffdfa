namespace Aras.Common
{
    /// <summary>
    /// Coordinates a shared resource (a counter or a key) between server instances.
    /// </summary>
    internal interface IDistributedSynchronizer
    {
        object Acquire(AtomicAction action);
        void Release(AtomicAction action, object value);
        object GetLockObject(AtomicAction action);
        object ResetCache(string key);
    }
}
