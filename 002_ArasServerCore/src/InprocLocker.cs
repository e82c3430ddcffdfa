/*
 * Process-local named locks. Each key maps to one shared object, kept in a static dictionary for
 * all instances. TryGetLock tries a non-blocking Monitor.TryEnter on that object and returns it
 * only when taken. The caller hands that object back to ReleaseLock on the same thread.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;

namespace Aras.Server.Core
{
    internal class InprocLocker : ILocker
    {
        private static readonly ConcurrentDictionary<string, object> Locks =
            new ConcurrentDictionary<string, object>();

        public void ReleaseLock(object lockObject)
        {
            if (lockObject == null)
            {
                return;
            }

            Monitor.Exit(lockObject);
        }

        public object TryGetLock(string key, ref bool lockTaken)
        {
            if (string.IsNullOrEmpty(key))
            {
                throw new ArgumentNullException(nameof(key));
            }
            object lockObject = Locks.GetOrAdd(key, new object());
            Monitor.TryEnter(lockObject, ref lockTaken);

            return lockTaken
                ? lockObject
                : null;
        }
    }
}
