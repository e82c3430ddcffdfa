/*
 * Returns a cached VaultInfo per vault id, built from the database on a miss. A null or empty id
 * returns null without touching the cache.
 */
namespace Aras.Server.Core
{
    [CacheDependency(CacheSegmentType.Metadata, typeof(VaultInfo), nameof(VaultInfo.GetItemTypeDependencies))]
    internal class CacheVaultServer : ICacheVaultServer
    {
        private readonly ICache _cache;
        private readonly IDatabase _database;

        public CacheVaultServer(ICache cache, IDatabase database)
        {

            _cache = cache;
            _database = database;
        }

        public VaultInfo GetVaultInfo(string id)
        {
            if (string.IsNullOrEmpty(id))
                return null;

            // Each vault id has its own cache key, so one vault's load never populates another.
            VaultInfo vaultInfo = _cache.CacheDriver(
                VaultInfo.GetKey(id),
                list => VaultInfo.GetInstance(id, _database.InnDatabase));
            return vaultInfo;
        }
    }
}
