namespace Aras.Server.Core.Statistics
{
    /// <summary>
    /// The factory that is used to create an instance of <see cref="IStatisticsStorage"/>.
    /// </summary>
    internal class StatisticsStorageFactory : IStatisticsStorageFactory
    {
        /// <summary>
        /// Create an instance of <see cref="IStatisticsStorage"/>.
        /// </summary>
        /// <param name="innDatabase">The database.</param>
        /// <returns>An instance of <see cref="IStatisticsStorage"/>.</returns>
        public IStatisticsStorage CreateStatisticsStorage(IInnovatorDatabase innDatabase)
        {
            // Each call returns a new storage bound to the given connection.
            return new StatisticsStorage(innDatabase);
        }
    }
}
