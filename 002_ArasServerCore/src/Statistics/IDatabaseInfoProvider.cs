/*
 * Returns a DatabaseInfo object through one parameterless call.
 */
namespace Aras.Server.Core.Statistics
{
    internal interface IDatabaseInfoProvider
    {
        DatabaseInfo GetDatabaseInfo();
    }
}
