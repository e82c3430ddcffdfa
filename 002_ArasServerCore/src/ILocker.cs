namespace Aras.Server.Core
{
    using System;

    /// <summary>
    ///     Provides access to exclusive locks implementation.
    /// </summary>
    public interface ILocker
    {
        /// <summary>
        ///     Tries to acquire exclusive lock objectfor the given <paramref name="key"/> unless <paramref name="key"/> is already locked.
        /// </summary>
        /// <param name="key">
        ///     The <see cref="String"/> used as a key for lock.
        /// </param>
        /// <param name="lockTaken">
        ///     true if the lock is acquired; otherwise, false.
        ///     <paramref name="lockTaken"/> should be initialized to false before calling this method.
        /// </param>
        /// <returns>
        ///     A <see cref="object"/> representing an exclusive lock for the given <paramref name="key"/> if successfully obtained;
        ///     otherwise a non-null value representing an exclusive lock for unavailable value.
        /// </returns>
        object TryGetLock(string key, ref bool lockTaken);

        /// <summary>
        ///     Relases the exclusive lock referenced by a given lock object.
        /// </summary>
        /// <param name="lockObject">
        ///     A lock object obtained from a <see cref="ILocker.TryGetLock"/> call.
        /// </param>
        void ReleaseLock(object lockObject);
    }
}
