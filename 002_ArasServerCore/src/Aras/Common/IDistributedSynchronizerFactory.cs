namespace Aras.Common
{
    internal interface IDistributedSynchronizerFactory
    {
        /// <summary>
        /// Returns implementation of DB synchronization
        /// </summary>
        IDistributedSynchronizer GetSynchronizer();
    }
}
