/*
 * Reads how a given system event should be logged: the log level and message template stored for
 * it in the database. Create returns null when either item type is absent from the cache or no
 * descriptor row matches the event type, so callers must treat null as no logging configuration. A
 * usable row always yields a descriptor, with defaults filling in bad or missing values.
 */
using System;
using System.Globalization;
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Core
{
    internal class SystemEventLogDescriptor
    {
        #region Constructors

        private SystemEventLogDescriptor(int log_level, string log_message)
        {
            this.LogLevel = log_level;
            this.LogMessage = log_message;
        }

        #endregion

        internal static SystemEventLogDescriptor Create(ICacheItemType cacheItemType, IDatabase database, SystemEvent systemEvent)
        {
            var schemaEventLogDescriptor = cacheItemType.TryGetItemType(CriteriaType.Name, "SystemEventLogDescriptor");
            var schemaSystemEvent = cacheItemType.TryGetItemType(CriteriaType.Name, "SystemEvent");

            // Both item types must be known before their table names are resolved for the query
            // below.
            if (schemaEventLogDescriptor == null || schemaSystemEvent == null)
            {
                return null;
            }

            InnovatorDatabase innertDatabase = database.InnDatabase;
            // The subquery finds the SystemEvent row by its event_type name, and the outer query
            // selects the descriptor rows that reference it.
            string sql = string.Format(CultureInfo.InvariantCulture, "SELECT log_level,log_message FROM {0} WHERE system_event = (SELECT id FROM {1} WHERE event_type = @event_type)", innertDatabase.GetTableName("SystemEventLogDescriptor"), innertDatabase.GetTableName("SystemEvent"));
            var pars = new InnovatorDBCommandParameterCollection
            {
                {"@event_type", InnovatorDataType.string_, systemEvent.EventType.ToString() },
            };
            IInnovatorDataSet dataSet = innertDatabase.ExecuteSelectCommand(sql, pars);
            if (dataSet.RowsNumber == 0)
            {
                return null;
            }

            // Otherwise SystemEventLog insertion fails, because log_level property is invalid
            if (!Int32.TryParse(dataSet["log_level", string.Empty]?.ToString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int log_level))
            {
                log_level = Int32.MaxValue;
            }

            // A null log_message becomes empty, which TransformLogMessage then treats as the plain
            // %comment% template.
            return new SystemEventLogDescriptor(log_level, dataSet.GetValue<string>("log_message") ?? string.Empty);
        }

        internal int LogLevel
        {
            get;
        }

        internal string LogMessage
        {
            get;
        }
    }
}
