/*
 * Creates a statistic collector from its class name by reflection, runs it with a context whose
 * start time comes from the options, and returns the collected element serialized as XML. The
 * collector's constructor receives a StatisticCollectorOptions built over the given database,
 * ahead of the caller's arguments.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Aras.Server.Core.Statistics
{
    internal static class StatisticCollectorInvoker
    {
        internal static object Invoke(
            string collectorName,
            IInnovatorDatabase innovatorDatabase,
            IEnumerable<object> ctorParams,
            StatisticsContextOptions statisticsContextOptions)
        {
            var collector = CreateStatisticCollector(collectorName, innovatorDatabase, ctorParams);

            // Without options, or with no relative value, collection starts one day before the
            // current UTC time; a RelativeLastCollectedOn of minus two hours gives now minus two
            // hours instead, since the span is added.
            var statisticsContext = new StatisticsContext
            {
                LastCollectedOn = DateTime.UtcNow.AddDays(-1)
            };

            if (statisticsContextOptions != null)
            {
                if (statisticsContextOptions.RelativeLastCollectedOn.HasValue)
                {
                    statisticsContext.LastCollectedOn = DateTime.UtcNow + statisticsContextOptions.RelativeLastCollectedOn.Value;
                }
            }

            StatisticElement collectorResult = collector.Collect(statisticsContext);

            var serializer = new XmlStatisticSerializer();

            return serializer.Serialize(collectorResult);
        }

        private static IStatisticCollector CreateStatisticCollector(
            string collectorName,
            IInnovatorDatabase innovatorDatabase,
            IEnumerable<object> ctorParams)
        {
            // Only types in this assembly's Aras.Server.Core.Statistics namespace are found, so
            // collectorName must be the bare class name.
            var collectorType = typeof(StatisticCollectorInvoker).Assembly.GetType($"Aras.Server.Core.Statistics.{collectorName}");

            var statisticCollectorOptions = new StatisticCollectorOptions(innovatorDatabase, new ItemTypeLoader(innovatorDatabase));

            ctorParams = ctorParams.Prepend(statisticCollectorOptions);

            // Non-public instance constructors are matched against the options followed by
            // ctorParams; the as cast yields null for a type that does not implement
            // IStatisticCollector.
            return Activator.CreateInstance(
                collectorType,
                BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.CreateInstance | BindingFlags.OptionalParamBinding,
                null,
                ctorParams.ToArray(),
                null) as IStatisticCollector;
        }
    }
}
