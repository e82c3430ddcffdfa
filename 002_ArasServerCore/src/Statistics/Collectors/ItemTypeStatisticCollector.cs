/*
 * Base for statistics that run one SQL query against an item type's table and report the value at
 * index 0 of the result under a fixed name. The table name is looked up by item type name on first
 * use and quoted by the database. Collect reports Absent when CanCollect fails, Ok with the value,
 * or Error with the exception's type name; subclasses supply the name and the query.
 */
using System;
using System.Linq;
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Core.Statistics.Collectors
{
    abstract class ItemTypeStatisticCollector : IStatisticCollector
    {
        /// <summary>
        /// Lazy, so item types are loaded on the first Collect rather than in the constructor, and
        /// only once.
        /// </summary>
        private readonly Lazy<string> _lazyItemTypeTableName;

        protected StatisticCollectorOptions CollectorOptions { get; }

        protected abstract string StatisticName { get; }
        protected string ItemTypeTableName => _lazyItemTypeTableName.Value;

        protected virtual bool CanCollect => !string.IsNullOrEmpty(ItemTypeTableName);

        internal ItemTypeStatisticCollector(StatisticCollectorOptions collectorOptions, string itemTypeName)
        {
            CollectorOptions = collectorOptions;
            _lazyItemTypeTableName = new Lazy<string>(() => GetItemTypeTableName(itemTypeName));
        }

        public StatisticElement Collect(StatisticsContext context)
        {
            try
            {
                // Evaluating CanCollect triggers the lazy lookup, so a failure while loading item
                // types is caught below and reported as Error.
                if (!CanCollect)
                {
                    return new ValueStatisticElement(
                        StatisticName,
                        StatisticElementStatus.Absent,
                        null);
                }

                var (queryString, queryParameters) = GetDbCommand(context);
                var value = ((IInnovatorDataSet)CollectorOptions.InnDatabase.ExecuteSelectCommand(queryString, queryParameters)).GetValue<object>(0);
                return new ValueStatisticElement(
                    StatisticName,
                    StatisticElementStatus.Ok,
                    value);
            }
            catch (Exception ex)
            {
                return new ValueStatisticElement(
                    StatisticName,
                    StatisticElementStatus.Error,
                    ex.GetType().FullName);
            }
        }

        protected string GetItemTypeTableName(string itemTypeName)
        {
            // Matches the name exactly and case-sensitively; the table is the item type's
            // InstanceData, or null when no item type matches.
            var itemTypeInfo = CollectorOptions.ItemTypeLoader.LoadItemTypeInfos().FirstOrDefault(itemType => itemType.Name.Equals(itemTypeName));
            if (itemTypeInfo == null)
            {
                return null;
            }

            return CollectorOptions.InnDatabase.QuoteName(itemTypeInfo.InstanceData);
        }

        protected abstract (string queryString, InnovatorDBCommandParameterCollection queryParameters) GetDbCommand(StatisticsContext context);
    }
}
