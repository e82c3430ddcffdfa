namespace Aras.Common
{
    /// <summary>
    /// Chooses the synchronizer that fits the server's setup.
    /// </summary>
    internal interface IDistributedSynchronizerFactory
    {
        /// <summary>
        /// Returns implementation of DB synchronization
        /// </summary>
        IDistributedSynchronizer GetSynchronizer();
    }
}
