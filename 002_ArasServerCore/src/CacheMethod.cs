/*
 * Looks up Method metadata by id and Method ids by name through the cache, registering both info
 * types as Metadata-segment dependencies. A null or empty argument yields null from either method.
 * A missing method for a given id throws ItemNotFoundException, while an unknown name just yields
 * null.
 */
namespace Aras.Server.Core
{
    using Aras.Server.Core.Abstractions.Internal;

    [CacheDependency(CacheSegmentType.Metadata, typeof(CacheMethodInfo))]
    [CacheDependency(CacheSegmentType.Metadata, typeof(MethodIdInfo))]
    internal class CacheMethod : ICacheMethod
    {
        private readonly ICache _cache;
        private readonly IDatabase _database;
        private readonly IErrorLookup _errorLookup;
        private readonly ISessionI18nProvider _sessionI18NProvider;

        public CacheMethod(ICache cache, IDatabase database, IErrorLookup errorLookup, ISessionI18nProvider sessionI18NProvider)
        {
            _cache = cache;
            _database = database;
            _errorLookup = errorLookup;
            _sessionI18NProvider = sessionI18NProvider;
        }

        public CacheMethodInfo GetMethodInfo(string methodId)
        {
            if (string.IsNullOrEmpty(methodId))
            {
                return null;
            }

            var methodInfo = _cache.CacheDriver(
                    CacheMethodInfo.GetKey(methodId),
                    list => CacheMethodInfo.GetInstance(methodId, _database.InnDatabase, _sessionI18NProvider.GetSessionI18nContext()));

            // A miss for a non-empty id is treated as an error and reported as a Method item not
            // found by id.
            if (methodInfo == null)
            {
                throw ItemNotFoundException.Create(_errorLookup, new FailedItemDetails("Method", CriteriaType.Id, methodId));
            }

            return methodInfo;
        }

        public string GetMethodIdByName(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return null;
            }

            // Unlike GetMethodInfo, no lookup result becomes an exception here; a null entry gives
            // a null id.
            var methodInfo = _cache.CacheDriverNotNull(MethodIdInfo.GetKey(name), list => MethodIdInfo.GetInstance(name, _database.InnDatabase));
            return methodInfo?.Value;
        }
    }
}
