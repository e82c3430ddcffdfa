/*
 * Groups server information, database information and the root statistic element, stamped with
 * format version 1.1, which the payload serializer writes as the Payload element's Version
 * attribute.
 */
using System;

namespace Aras.Server.Core.Statistics
{
    internal class StatisticPayload
    {
        internal StatisticPayload(ServerInfo serverInfo, DatabaseInfo databaseInfo, StatisticElement statisticElement)
        {
            this.Version = new Version(1, 1);
            this.ServerInfo = serverInfo;
            this.DatabaseInfo = databaseInfo;
            this.StatisticElement = statisticElement;
        }

        internal Version Version { get; }

        internal ServerInfo ServerInfo { get; }

        internal DatabaseInfo DatabaseInfo { get; }

        internal StatisticElement StatisticElement { get; }
    }
}
