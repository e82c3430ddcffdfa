/*
 * Reads and writes the single statistics row in the application STATISTICS table, always addressed
 * by the fixed StatisticsEntry.Id. States are stored as their enum names and parsed back on read.
 * TryChangeStatisticsState updates the state only when it differs, which lets concurrent callers
 * tell which of them made the change.
 */
using System;
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Core.Statistics
{
    /// <summary>
    /// The storage that is used to work with statistics.
    /// </summary>
    internal class StatisticsStorage : IStatisticsStorage
    {
        private readonly IInnovatorDatabase _innDatabase;

        /// <summary>
        /// Initializes a new instance of <see cref="StatisticsStorage"/>.
        /// </summary>
        /// <param name="innDatabase">The database.</param>
        internal StatisticsStorage(IInnovatorDatabase innDatabase)
        {
            this._innDatabase = innDatabase;
        }

        public StatisticsEntry GetStatistics()
        {
            var parameters = new InnovatorDBCommandParameterCollection();
            parameters.Add("@id", InnovatorDataType.string_, StatisticsEntry.Id);

            var dataSet = this._innDatabase.ExecuteSelectCommand(@"
SELECT collected_on, state, payload
FROM [application].[STATISTICS]
WHERE id = @id;",
                parameters);

            // No row yields null, which StatisticsManager treats as statistics never collected.
            if (dataSet.Eof)
            {
                return null;
            }

            // Enum.Parse throws on a stored state that is not a StatisticsState name.
            var state = (StatisticsState)Enum.Parse(typeof(StatisticsState), dataSet.GetValue<string>("state"));

            // The stored time comes back with no kind, so it is marked UTC here to compare
            // correctly with the UTC clock.
            return new StatisticsEntry(
                DateTime.SpecifyKind(dataSet.GetValue<DateTime>("collected_on"), DateTimeKind.Utc),
                state,
                dataSet.GetValue<string>("payload"));
        }

        /// <summary>
        /// StatisticsManager calls this only when its read found no row.
        /// </summary>
        public void CreateStatistics(StatisticsEntry statisticsEntry)
        {
            var parameters = new InnovatorDBCommandParameterCollection
            {
                { "@id", InnovatorDataType.string_, StatisticsEntry.Id },
                { "@collected_on", InnovatorDataType.date_, statisticsEntry.CollectedOn },
                { "@state", InnovatorDataType.string_, statisticsEntry.State.ToString() },
                { "@payload", InnovatorDataType.string_, statisticsEntry.Payload },
            };

            this._innDatabase.ExecuteSQL(@"
INSERT INTO [application].[STATISTICS] (id, collected_on, state, payload)
VALUES (@id, @collected_on, @state, @payload);",
                parameters);
        }

        /// <summary>
        /// Overwrites all three columns, so a CollectionFailed entry replaces an older payload with
        /// null.
        /// </summary>
        public void UpdateStatistics(StatisticsEntry statisticsEntry)
        {
            var parameters = new InnovatorDBCommandParameterCollection
            {
                { "@id", InnovatorDataType.string_, StatisticsEntry.Id },
                { "@collected_on", InnovatorDataType.date_, statisticsEntry.CollectedOn },
                { "@state", InnovatorDataType.string_, statisticsEntry.State.ToString() },
                { "@payload", InnovatorDataType.string_, statisticsEntry.Payload },
            };

            this._innDatabase.ExecuteSQL(@"
UPDATE [application].[STATISTICS]
SET 
	collected_on = @collected_on,
	state = @state,
	payload = @payload
WHERE id = @id",
                parameters);
        }

        public bool TryChangeStatisticsState(StatisticsState newState)
        {
            var parameters = new InnovatorDBCommandParameterCollection
            {
                { "@id", InnovatorDataType.string_, StatisticsEntry.Id },
                { "@new_state", InnovatorDataType.string_, newState }
            };

            // The state <> @new_state condition makes this a compare-and-set: when two callers ask
            // for Sent at once, only the first changes the row and gets true, and the other sees
            // zero rows and gets false. It also returns false when no row exists.
            var rowsAffected = this._innDatabase.ExecuteSQL(
                "UPDATE [application].[STATISTICS] " +
                "SET state = @new_state " +
                "WHERE id = @id and state <> @new_state",
                parameters);

            return rowsAffected > 0;
        }
    }
}
