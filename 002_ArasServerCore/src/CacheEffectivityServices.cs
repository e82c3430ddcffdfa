/*
 * Returns the builder method id for an effectivity scope id by reading
 * EffectivityServicesScopeInfo through the cache, building it from the database on a miss; a null
 * entry gives a null id.
 */
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Core
{
    [CacheDependency(CacheSegmentType.Metadata, typeof(EffectivityServicesScopeInfo))]
    internal class CacheEffectivityServices : ICacheEffectivityServices
    {
        private readonly ICache _cache;
        private readonly IDatabase _database;

        public CacheEffectivityServices(ICache cache, IDatabase database)
        {
            _cache = cache;
            _database = database;
        }

        public string GetEffsScopeBuilderMethodIdByScopeId(string effsScopeId)
        {
            return _cache.CacheDriver(
                EffectivityServicesScopeInfo.GetKey(effsScopeId),
                fcn => EffectivityServicesScopeInfo.GetInstance(effsScopeId, _database.InnDatabase))?.BuilderMethodId;
        }
    }
}
