/*
 * Serializes one StatisticElement into a string.
 */
namespace Aras.Server.Core.Statistics
{
    internal interface IStatisticSerializer
    {
        string Serialize(StatisticElement statisticElement);
    }
}
