/*
 * Builds a fixed statistics tree at construction: a Users group, an ItemTypes group and a
 * Components group, in that order, under a root named Statistics. ItemTypes holds one aggregate
 * per ItemType, each filled with the collectors that apply to it. Every collector shares the same
 * options, so ItemType metadata is loaded once per tree. Building the tree runs no query; queries
 * happen when Collect walks it.
 */
namespace Aras.Server.Core.Statistics
{
	/// <summary>
	/// Implementation of <see cref="AggregateStatisticCollector"/>.
	/// Aggregates the results of the all the statistic collectors into one aggregate statistic.
	/// </summary>
	internal class RootStatisticCollector : AggregateStatisticCollector
	{
		/// <summary>
		/// Passes only the name, so the child list starts empty and is filled by the AddCollectors
		/// calls below.
		/// </summary>
		internal RootStatisticCollector(StatisticCollectorOptions statisticCollectorOptions) : base("Statistics")
		{
			AddCollectors(new UsersStatisticCollector(statisticCollectorOptions));
			// The output order of the groups follows the order in which they are added.
			AddCollectors(CreateItemTypesStatisticCollector(statisticCollectorOptions));
			AddCollectors(new ComponentsStatisticCollector(statisticCollectorOptions));
		}


		private static AggregateStatisticCollector CreateItemTypesStatisticCollector(StatisticCollectorOptions statisticCollectorOptions)
		{
			// Document gets no relationship count, while CAD and Part pass an explicit
			// relationship type name that is resolved as an ItemType.
			return new AggregateStatisticCollector("ItemTypes")
				.AddCollectors(CreateAllStatisticCollectorsForItemType(statisticCollectorOptions, "Document"))
				.AddCollectors(CreateAllStatisticCollectorsForItemType(statisticCollectorOptions, "CAD", "CAD Structure"))
				.AddCollectors(CreateAllStatisticCollectorsForItemType(statisticCollectorOptions, "Part", "Part BOM"))
				.AddCollectors(CreateChangeItemsStatisticCollectors(statisticCollectorOptions))
				.AddCollectors(CreateWorkflowStatisticCollectors(statisticCollectorOptions));
		}

		/// <summary>
		/// Each change ItemType gets only a generations count and a count of users active since the
		/// last report; the aggregate names drop the spaces of the ItemType names, so "Express DCO"
		/// is reported as ExpressDCO.
		/// </summary>
		private static IStatisticCollector[] CreateChangeItemsStatisticCollectors(StatisticCollectorOptions statisticCollectorOptions)
		{
			return
			[
				new AggregateStatisticCollector("ECN")
					.AddCollectors(new NumberOfItemsGenerationsStatisticCollector(statisticCollectorOptions, "ECN"))
					.AddCollectors(new NumberOfUsersThatCreatedOrUpdatedItemsSinceLastReportStatisticCollector(statisticCollectorOptions, "ECN")),
				new AggregateStatisticCollector("ECR")
					.AddCollectors(new NumberOfItemsGenerationsStatisticCollector(statisticCollectorOptions, "ECR"))
					.AddCollectors(new NumberOfUsersThatCreatedOrUpdatedItemsSinceLastReportStatisticCollector(statisticCollectorOptions, "ECR")),
				new AggregateStatisticCollector("PR")
					.AddCollectors(new NumberOfItemsGenerationsStatisticCollector(statisticCollectorOptions, "PR"))
					.AddCollectors(new NumberOfUsersThatCreatedOrUpdatedItemsSinceLastReportStatisticCollector(statisticCollectorOptions, "PR")),
				new AggregateStatisticCollector("ExpressDCO")
					.AddCollectors(new NumberOfItemsGenerationsStatisticCollector(statisticCollectorOptions, "Express DCO"))
					.AddCollectors(new NumberOfUsersThatCreatedOrUpdatedItemsSinceLastReportStatisticCollector(statisticCollectorOptions, "Express DCO")),
				new AggregateStatisticCollector("ExpressECO")
					.AddCollectors(new NumberOfItemsGenerationsStatisticCollector(statisticCollectorOptions, "Express ECO"))
					.AddCollectors(new NumberOfUsersThatCreatedOrUpdatedItemsSinceLastReportStatisticCollector(statisticCollectorOptions, "Express ECO")),
				new AggregateStatisticCollector("ExpressEDR")
					.AddCollectors(new NumberOfItemsGenerationsStatisticCollector(statisticCollectorOptions, "Express EDR"))
					.AddCollectors(new NumberOfUsersThatCreatedOrUpdatedItemsSinceLastReportStatisticCollector(statisticCollectorOptions, "Express EDR")),
				new AggregateStatisticCollector("SimpleECO")
					.AddCollectors(new NumberOfItemsGenerationsStatisticCollector(statisticCollectorOptions, "Simple ECO"))
					.AddCollectors(new NumberOfUsersThatCreatedOrUpdatedItemsSinceLastReportStatisticCollector(statisticCollectorOptions, "Simple ECO"))
			];
		}

		/// <summary>
		/// Collectors are added in a fixed order: used classifications, current items, the optional
		/// relationship count, generations, then users since the last report; the aggregate takes
		/// the ItemType name.
		/// </summary>
		private static AggregateStatisticCollector CreateAllStatisticCollectorsForItemType(
			StatisticCollectorOptions statisticCollectorOptions, string itemTypeName, string itemToItemRelationshipTypeName = null)
		{
			var aggregateStatisticCollectors = new AggregateStatisticCollector(itemTypeName)
					.AddCollectors(new NumberOfUsedClassificationsStatisticCollector(statisticCollectorOptions, itemTypeName))
					.AddCollectors(new NumberOfItemsStatisticCollector(statisticCollectorOptions, itemTypeName));

			// A null or empty relationship name leaves the relationship collector out instead of
			// searching for a self-referencing type.
			if (!string.IsNullOrEmpty(itemToItemRelationshipTypeName))
			{
				aggregateStatisticCollectors = aggregateStatisticCollectors
					.AddCollectors(new NumberOfItemToItemRelationshipsStatisticCollector(statisticCollectorOptions, itemTypeName, itemToItemRelationshipTypeName));
			}

			// AddCollectors returns the same instance, so this chain keeps filling the aggregate
			// built above.
			return aggregateStatisticCollectors
				.AddCollectors(new NumberOfItemsGenerationsStatisticCollector(statisticCollectorOptions, itemTypeName))
				.AddCollectors(new NumberOfUsersThatCreatedOrUpdatedItemsSinceLastReportStatisticCollector(statisticCollectorOptions, itemTypeName));
		}

		/// <summary>
		/// Workflow processes report the count in state Active and the total generations, under the
		/// name WorkflowProcess.
		/// </summary>
		private static AggregateStatisticCollector CreateWorkflowStatisticCollectors(StatisticCollectorOptions collectorOptions)
		{
			return new AggregateStatisticCollector("WorkflowProcess")
				.AddCollectors(new NumberOfItemsInSpecifiedStateStatisticCollector(collectorOptions, "Workflow Process", "Active"))
				.AddCollectors(new NumberOfItemsGenerationsStatisticCollector(collectorOptions, "Workflow Process"));
		}
	}
}
