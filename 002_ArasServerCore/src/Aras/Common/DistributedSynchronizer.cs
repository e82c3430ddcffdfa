/*
 * Base for synchronizers that hand out a value per atomic action. It keeps process-wide static
 * state shared by every subclass: LifeTime, after which a value counts as stale, and ActualSince,
 * the time each key was last known to be current. It also provides an integer-typed Acquire and
 * maps each action to the kind of write it needs.
 */
using System;
using System.Collections.Concurrent;
using System.Globalization;
using Aras.Server.Core;

namespace Aras.Common
{
    internal abstract class DistributedSynchronizer
    {
        public static TimeSpan DefaultLifeTime = TimeSpan.MaxValue;

        /// <summary>
        /// Public and mutable, so a change here affects the staleness checks of every instance.
        /// </summary>
        public static TimeSpan LifeTime = DefaultLifeTime;

        protected static ConcurrentDictionary<string, DateTime> ActualSince = new ConcurrentDictionary<string, DateTime>();

        private readonly IStorage _cacheStorage;

        public abstract object Acquire(AtomicAction action);

        protected DistributedSynchronizer(IStorage cacheStorage)
        {
            _cacheStorage = cacheStorage ?? throw new ArgumentNullException("cacheStorage");
        }

        /// <summary>
        /// Typed resource acquisition.
        /// </summary>
        /// <typeparam name="T">Resource type</typeparam>
        /// <param name="action">Domain specific action</param>
        /// <returns>Int32 value or null.</returns>
        public T? Acquire<T>(AtomicAction action) where T : struct
        {
            // Only int is supported, and any other T throws before Acquire runs. A stored "42"
            // gives 42, while "abc" or a missing value gives null.
            if (typeof(T) != typeof(int))
            {
                throw new NotImplementedException(string.Format(CultureInfo.InvariantCulture, "Type {0} is not supported", typeof(T).Name));
            }
            object val = Acquire(action);
            if (val == null)
            {
                return null;
            }
            int int32Val;
            if (Int32.TryParse(val.ToString(), out int32Val))
            {
                return (T)(object)int32Val;
            }
            return null;
        }

        /// <summary>
        /// CountLicenses always needs a fresh write; every other action reuses the stored value.
        /// </summary>
        protected static VariableOperation GetUpdateKind(AtomicAction action)
        {
            var updateKind = VariableOperation.UseExisting;
            if (action == AtomicAction.CountLicenses)
            {
                updateKind = VariableOperation.Update;
            }

            return updateKind;
        }

        /// <summary>
        /// Removes the key from storage and returns null; subclasses may return a reloaded value
        /// instead.
        /// </summary>
        public virtual object ResetCache(string key)
        {
            _cacheStorage.RemoveObject(key);
            return null;
        }

        internal virtual void ClearCache(string key)
        {
            ResetCache(key);
        }
    }
}
