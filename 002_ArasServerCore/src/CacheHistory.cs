/*
 * Provides history template and history action records by id through the shared cache, both in the
 * Metadata segment. Each getter passes a per-id key and a loader lambda. The template loader also
 * receives the error lookup and the database's IsShowItemKeyedNamesPropertyExists flag along with
 * the connection.
 */
using System.Collections;

namespace Aras.Server.Core
{
    interface ICacheHistory
    {
        HistoryTemplateInfo GetHistoryTemplateInfo(string id);
        HistoryActionInfo GetHistoryActionInfo(string id);
    }

    [CacheDependency(CacheSegmentType.Metadata, typeof(HistoryTemplateInfo), nameof(HistoryTemplateInfo.GetItemTypeDependencies))]
    [CacheDependency(CacheSegmentType.Metadata, typeof(HistoryActionInfo), nameof(HistoryActionInfo.GetItemTypeDependencies))]
    class CacheHistory : ICacheHistory
    {
        readonly ICache _cache;
        readonly IDatabase _database;
        private readonly Abstractions.Internal.IErrorLookup _errorLookup;

        public CacheHistory(ICache cache, IDatabase database, Abstractions.Internal.IErrorLookup errorLookup)
        {
            _cache = cache;
            _database = database;
            _errorLookup = errorLookup;
        }

        public HistoryTemplateInfo GetHistoryTemplateInfo(string id)
        {
            // The lambda captures _database, so the flag is read when the loader runs, not when
            // this class is built.
            return _cache.CacheDriver(
                HistoryTemplateInfo.GetKey(id),
                (ArrayList list) => HistoryTemplateInfo.GetInstance(id, _errorLookup, _database.InnDatabase, _database.IsShowItemKeyedNamesPropertyExists)
                );
        }

        public HistoryActionInfo GetHistoryActionInfo(string id)
        {
            return _cache.CacheDriver(
                HistoryActionInfo.GetKey(id),
                (ArrayList list) => HistoryActionInfo.GetInstance(id, _database.InnDatabase)
                );
        }
    }
}
