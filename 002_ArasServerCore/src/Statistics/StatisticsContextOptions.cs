/*
 * Optional span added to the current UTC time to set where collection starts.
 */
using System;

namespace Aras.Server.Core.Statistics
{
    internal class StatisticsContextOptions
    {
        public TimeSpan? RelativeLastCollectedOn { get; set; }
    }
}
