/*
 * Keeps each action's value only in the local cache storage, with no database or cross-process
 * lock. Acquire and GetValue read the entry named after the action, and Release writes it back.
 * GetLockObject returns one plain object per action, created on first request.
 */
using System;
using System.Collections.Concurrent;
using Aras.Server.Core;

namespace Aras.Common
{
    internal class InProcessDistributedSynchronizer : DistributedSynchronizer, IDistributedSynchronizer
    {
        private readonly IStorage _cacheStorage;
        /// <summary>
        /// Static, so every instance in the process hands out the same object for an action.
        /// </summary>
        private static readonly ConcurrentDictionary<AtomicAction, object> Locker = new ConcurrentDictionary<AtomicAction, object>();

        public InProcessDistributedSynchronizer(IStorage cacheStorage) : base(cacheStorage)
        {
            _cacheStorage = cacheStorage;
        }

        /// <summary>
        /// The value is returned as stored, and null when the action has no entry yet.
        /// </summary>
        public override object Acquire(AtomicAction action)
        {
            return GetValue(action.ToString());
        }

        public void Release(AtomicAction action, object value)
        {
            _cacheStorage.SetObject(action.ToString(), value);
        }

        public object GetValue(AtomicAction action)
        {
            return _cacheStorage.GetObject(action.ToString());
        }

        public object GetValue(string key)
        {
            return _cacheStorage.GetObject(key);
        }

        public void PutValue(string key, object value)
        {
            throw new NotImplementedException();
        }

        public object GetLockObject(AtomicAction action)
        {
            return Locker.GetOrAdd(action, CreateLockObject);
        }

        private static object CreateLockObject(AtomicAction action)
        {
            return new object();
        }
    }
}
