/*
 * Creates an IStatisticsStorage for the given Innovator database.
 */
namespace Aras.Server.Core.Statistics
{
    internal interface IStatisticsStorageFactory
    {
        IStatisticsStorage CreateStatisticsStorage(IInnovatorDatabase innDatabase);
    }
}
