/*
 * Returns the cached SequenceInfo for a sequence id, building it from the inner database through
 * the factory lambda. A null or empty id returns null before any cache lookup.
 */
namespace Aras.Server.Core;

[CacheDependency(CacheSegmentType.Metadata, typeof(SequenceInfo), "GetItemTypeDependencies")]
internal class CacheSequence : ICacheSequence
{
  private readonly ICache _cache;
  private readonly IDatabase _database;

  public CacheSequence(ICache cache, IDatabase database)
  {
    _cache = cache;
    _database = database;
  }

  public SequenceInfo GetSequenceInfo(string id)
  {
    if (string.IsNullOrEmpty(id))
    {
      return null;
    }

    return _cache.CacheDriver(SequenceInfo.GetKey(id), list => SequenceInfo.GetInstance(id, _database.InnDatabase));
  }
}
