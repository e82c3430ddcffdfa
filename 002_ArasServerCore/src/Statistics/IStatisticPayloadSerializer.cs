/*
 * Serializes a whole StatisticPayload into a single string.
 */
namespace Aras.Server.Core.Statistics
{
    internal interface IStatisticPayloadSerializer
    {
        string Serialize(StatisticPayload payload);
    }
}
