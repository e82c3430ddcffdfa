namespace Aras.Server.Core
{
    /// <summary>
    /// Creates command invokers, plain or holding an exclusive lock.
    /// </summary>
    internal interface IDbCommandInvokerFactory
    {
        /// <summary>
        /// A new invoker is created each time; this one keeps no state between calls.
        /// </summary>
        IDbCommandInvoker CreateDbCommandInvoker();

        /// <summary>
        /// The key decides which commands exclude each other; commands with the same key never run
        /// concurrently through this class.
        /// </summary>
        IDbCommandInvoker CreateExclusiveDbCommandInvoker(string lockKey);
    }
}
