/*
 * Serves file types from the cache under a single key, loading FileTypesInfo from the database on
 * a miss; ICacheFileType is implemented explicitly, so this is reachable only through that
 * interface.
 */
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Core
{
    [CacheDependency(CacheSegmentType.Metadata, typeof(FileTypesInfo))]
    internal class CacheFileType : ICacheFileType
    {
        private readonly ICache _cache;
        private readonly IDatabase _database;

        public CacheFileType(ICache cache, IDatabase database)
        {
            _cache = cache;
            _database = database;
        }

        FileTypesInfo ICacheFileType.GetFileTypes()
        {
            return _cache.CacheDriver(FileTypesInfo.GetKey(), key => FileTypesInfo.GetInstance(_database.InnDatabase));
        }
    }
}
