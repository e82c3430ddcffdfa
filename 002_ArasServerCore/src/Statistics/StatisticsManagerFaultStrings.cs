namespace Aras.Server.Core.Statistics
{
    /// <summary>
    /// The statistics manager's fault strings.
    /// </summary>
    internal class StatisticsManagerFaultStrings
    {
        /// <summary>
        /// StatisticsNotFound
        /// </summary>
        internal const string StatisticsNotFound = "StatisticsNotFound";

        /// <summary>
        /// StatisticsHandlingInProgress
        /// </summary>
        internal const string StatisticsHandlingInProgress = "StatisticsHandlingInProgress";

        /// <summary>
        /// StatisticsSendingInProgress
        /// </summary>
        internal const string StatisticsSendingInProgress = "StatisticsSendingInProgress";

        /// <summary>
        /// StatisticsSent
        /// </summary>
        internal const string StatisticsSent = "StatisticsSent";

        /// <summary>
        /// UnknownError
        /// </summary>
        internal const string UnknownError = "UnknownError";
    }
}
