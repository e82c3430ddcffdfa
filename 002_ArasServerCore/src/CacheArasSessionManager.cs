/*
 * Serves active-user data through the shared cache. Each getter hands the cache a key built by the
 * cached type and a lambda that loads the value from the injected database's InnDatabase
 * connection. Both types are registered in the Application cache segment, while the other cache
 * classes in this namespace use the Metadata segment.
 */
using System.Collections;

namespace Aras.Server.Core
{
    interface ICacheArasSessionManager
    {
        ActiveUserInfo GetActiveUserInfo(string arasSessionId);
        ActiveUserList GetActiveUserList();
    }

    [CacheDependency(CacheSegmentType.Application, typeof(ActiveUserList), nameof(ActiveUserList.GetItemTypeDependencies))]
    [CacheDependency(CacheSegmentType.Application, typeof(ActiveUserInfo), nameof(ActiveUserInfo.GetItemTypeDependencies))]
    internal class CacheArasSessionManager : ICacheArasSessionManager
    {
        readonly ICache _cache;
        readonly IDatabase _database;

        public CacheArasSessionManager(ICache cache, IDatabase database)
        {
            _cache = cache;
            _database = database;
        }

        public ActiveUserInfo GetActiveUserInfo(string arasSessionId)
        {
            // There is one entry per session id. The loader captures arasSessionId and ignores the
            // key list it receives.
            return _cache.CacheDriverNotNull(
                ActiveUserInfo.GetKey(arasSessionId),
                (ArrayList key) => ActiveUserInfo.GetInstance(arasSessionId, _database.InnDatabase)
            );
        }

        public ActiveUserList GetActiveUserList()
        {
            return _cache.CacheDriver(
                ActiveUserList.GetKey(),
                (ArrayList key) => ActiveUserList.GetInstance(_database.InnDatabase)
            );
        }
    }

}
