/*
 * Stores a statistics entry. A read may return null, and the entry can be created or updated. A
 * state change to Collected, Sent or CollectionFailed reports its outcome as a bool.
 */
namespace Aras.Server.Core.Statistics
{
    internal enum StatisticsState
    {
        Collected,
        Sent,
        CollectionFailed
    }
    internal interface IStatisticsStorage
    {
        StatisticsEntry? GetStatistics();
        void CreateStatistics(StatisticsEntry statisticsEntry);
        void UpdateStatistics(StatisticsEntry statisticsEntry);
        bool TryChangeStatisticsState(StatisticsState newState);
    }
}
