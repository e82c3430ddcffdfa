/*
 * Builds the root statistic collector for the given Innovator database.
 */
namespace Aras.Server.Core.Statistics
{
    internal interface IStatisticCollectorsFactory
    {
        IStatisticCollector CreateRootStatisticCollector(IInnovatorDatabase innDatabase);
    }
}
