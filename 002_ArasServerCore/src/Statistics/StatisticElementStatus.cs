/*
 * Ok is 0, so an unset status reads as Ok.
 */
namespace Aras.Server.Core.Statistics
{
    internal enum StatisticElementStatus
    {
        Ok,
        Absent,
        Error
    }
}
