/*
 * Counts users whose logon_enabled is '1'; the query names the USER table directly, so the
 * resolved User table name only decides, through CanCollect, whether the query runs.
 */
namespace Aras.Server.Core.Statistics.Collectors
{
    class NumberOfActiveUsersStatisticCollector : ItemTypeStatisticCollector
    {
        internal NumberOfActiveUsersStatisticCollector(StatisticCollectorOptions collectorOptions)
            : base(collectorOptions, "User")
        { }

        protected override string StatisticName => "NumberOfActiveUsers";

        protected override (string dbCommand, InnovatorDBCommandParameterCollection dbCommandParameterCollection) GetDbCommand(StatisticsContext context) =>
            (@"
SELECT COUNT(id)
FROM [innovator].[USER] WITH (NOLOCK)
WHERE logon_enabled = '1';", null);
    }
}
