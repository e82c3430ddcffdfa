using System;

namespace Aras.Server.Core.Statistics
{
    /// <summary>
    /// Represents the information that is stored in the database for statistics.
    /// </summary>
    internal class StatisticsEntry
    {
        /// <summary>
        /// Fixed key of the only statistics row; every read and write uses it, so at most one entry
        /// exists.
        /// </summary>
        internal const string Id = "9A00FBC288C44D51B80B82A8C38D3883";

        /// <summary>
        /// Initializes an instance of <see cref="StatisticsEntry"/>.
        /// </summary>
        /// <param name="collectedOn">The date and time on which statistics were collected.</param>
        /// <param name="state">The state of an entry.</param>
        /// <param name="payload">The collected statistics.</param>
        internal StatisticsEntry(DateTime collectedOn, StatisticsState state, string payload)
        {
            this.CollectedOn = collectedOn;
            this.State = state;
            this.Payload = payload;
        }

        /// <summary>
        /// The date and time on which statistics were collected.
        /// </summary>
        internal DateTime CollectedOn { get; }

        /// <summary>
        /// The state of an entry.
        /// </summary>
        internal StatisticsState State { get; }

        /// <summary>
        /// The collected statistics.
        /// </summary>
        internal string Payload { get; }
    }
}
