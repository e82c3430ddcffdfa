/*
 * Creates one ItemTypeLoader per call and shares it through the options with every collector of
 * the new tree, so each tree caches ItemType metadata separately.
 */
namespace Aras.Server.Core.Statistics
{
	/// <summary>
	/// Implementation of <see cref="IStatisticCollectorsFactory"/>.
	/// </summary>
	internal class StatisticCollectorsFactory : IStatisticCollectorsFactory
	{
		public IStatisticCollector CreateRootStatisticCollector(IInnovatorDatabase innDatabase)
		{
			var itemTypeLoader = new ItemTypeLoader(innDatabase);
			var statisticCollectorOptions = new StatisticCollectorOptions(innDatabase, itemTypeLoader);

			return new RootStatisticCollector(statisticCollectorOptions);
		}
	}
}
