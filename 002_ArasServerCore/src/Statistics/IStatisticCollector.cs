/*
 * Turns a StatisticsContext into one StatisticElement result.
 */
namespace Aras.Server.Core.Statistics
{
    internal interface IStatisticCollector
    {
        StatisticElement Collect(StatisticsContext context);
    }
}
