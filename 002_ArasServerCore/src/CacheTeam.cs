/*
 * Returns the team identities for a source id through the cache. The factory builds the
 * TeamIdentitiesList from the item type and property caches, the error lookup and the inner
 * database. Building one cached entry can therefore consult those other caches.
 */
namespace Aras.Server.Core;

[CacheDependency(CacheSegmentType.Metadata, typeof(TeamIdentitiesList), "GetItemTypeDependencies")]
internal class CacheTeam : ICacheTeam
{
  private readonly ICache _cache;
  private readonly ICacheItemType _cacheItemType;
  private readonly ICacheProperties _cacheProperties;
  private readonly IDatabase _database;
  private readonly Aras.Server.Core.Abstractions.Internal.IErrorLookup _errorLookup;

  public CacheTeam(ICache cache, ICacheItemType cacheItemType, ICacheProperties cacheProperties, IDatabase database, Aras.Server.Core.Abstractions.Internal.IErrorLookup errorLookup)
  {
    this._cache = cache;
    this._cacheItemType = cacheItemType;
    this._cacheProperties = cacheProperties;
    this._database = database;
    this._errorLookup = errorLookup;
  }

  public TeamIdentitiesList GetTeamIdentities(string sourceId)
  {
    if (string.IsNullOrEmpty(sourceId))
    {
      // A null or empty id gets a new empty list that is returned directly and never passed to the
      // cache.
      return new TeamIdentitiesList(new List<TeamIdentityInfo>());
    }

    var dKey = TeamIdentitiesList.GetKey(sourceId);
    return _cache.CacheDriver(dKey, list =>
      TeamIdentitiesList.GetInstance(sourceId, this._cacheItemType, this._cacheProperties, this._errorLookup, this._database.InnDatabase));
  }
}
