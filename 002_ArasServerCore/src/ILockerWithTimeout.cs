namespace Aras.Server.Core
{
    /// <summary>
    /// Provides access to time limited exclusive locks implementation.
    /// </summary>
    internal interface ILockerWithTimeout : ILocker
    {
        /// <summary>
        /// Tries to acquire exclusive lock object for the given <paramref name="key"/> unless <paramref name="key"/> is already locked.
        /// Timeout determines for how long it will try to try to do so.If timeout is not specified it will fallback to default value.
        /// If timeout is not specified(ms or null) infinite wait is used.
        /// </summary>
        /// <param name="key">
        ///   The <see cref="String" /> used as a key for lock.
        /// </param>
        /// <param name="lockTimeout">
        /// The time to wait for lock in milliseconds.
        /// </param>
        /// <param name="lockResult">
        /// The result of aquireing lock (means acquired or some kind of error or lack of time).
        /// </param>
        /// <returns>
        ///   A <see cref="object" /> representing an exclusive lock for the given <paramref name="key" /> if successfully obtained;
        ///   otherwise a non-null value representing an exclusive lock for unavailable value.
        /// </returns>
        object TryGetLock(string key, int lockTimeout, ref int lockResult);
    }
}
