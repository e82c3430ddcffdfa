/*
 * Returns the SsvcPreferenceInfo for an identity id through the cache, keyed by
 * SsvcPreferenceInfo.GetKey, with a factory lambda that builds it from the inner database.
 */
namespace Aras.Server.Core;

[CacheDependency(CacheSegmentType.Metadata, typeof(SsvcPreferenceInfo), "GetItemTypeDependencies")]
internal class CachePreference : ICachePreference
{
  private readonly ICache _cache;
  private readonly IDatabase _database;

  public CachePreference(ICache cache, IDatabase database)
  {
    _cache = cache;
    _database = database;
  }

  public SsvcPreferenceInfo GetSsvcPreferenceByIdentity(string identityId)
  {
    var key = SsvcPreferenceInfo.GetKey(identityId);
    return _cache.CacheDriver(key, x => SsvcPreferenceInfo.GetInstance(identityId, _database.InnDatabase));
  }
}
