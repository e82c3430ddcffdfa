using System;

namespace Aras.Server.Core.Statistics
{
    /// <summary>
    /// Provides context information for <see cref="IStatisticCollector"/>.
    /// </summary>
    internal class StatisticsContext
    {
        /// <summary>
        /// The UTC date and time on which statistics were last collected.
        /// </summary>
        internal DateTime LastCollectedOn { get; set; }
    }
}
