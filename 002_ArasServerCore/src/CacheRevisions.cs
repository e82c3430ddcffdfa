/*
 * Maps a revision id to its value by reading Value from a cached RevisionInfo, which the factory
 * builds from the inner database. A null or empty id returns null without consulting the cache.
 */
namespace Aras.Server.Core;

[CacheDependency(CacheSegmentType.Metadata, typeof(RevisionInfo), "GetItemTypeDependencies")]
internal class CacheRevisions : ICacheRevisions
{
  private readonly ICache _cache;
  private readonly IDatabase _database;

  public CacheRevisions(ICache cache, IDatabase database)
  {
    _cache = cache;
    _database = database;
  }

  public string GetRevisionValue(string revisionId)
  {
    if (string.IsNullOrEmpty(revisionId))
    {
      return null;
    }

    return _cache.CacheDriver(RevisionInfo.GetKey(revisionId), list => RevisionInfo.GetInstance(revisionId, _database.InnDatabase))
      .Value;
  }
}
