/*
 * Gets or collects statistics as XML, and the nullable return can be null.
 */
using System.Xml;

namespace Aras.Server.Core.Statistics
{
    internal interface IStatisticsManager
    {
        XmlDocument ?GetOrCollectStatistics();
    }
}
