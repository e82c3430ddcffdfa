/*
 * Reads the function protection token through the cache under one fixed key, with a factory that
 * builds FunctionProtectionTokenInfo from the inner database. A null result yields a null token
 * instead of throwing.
 */
using Aras.Server.Core.Abstractions;

namespace Aras.Server.Core;

[CacheDependency(CacheSegmentType.Metadata, typeof(FunctionProtectionTokenInfo), "GetItemTypeDependencies")]
internal class CacheTokenProtectedFunctions : ICacheTokenProtectedFunctions
{
  private readonly ICache _cache;
  private readonly IDatabase _database;

  public CacheTokenProtectedFunctions(ICache cache, IDatabase database)
  {
    _cache = cache;
    _database = database;
  }

  public string GetFunctionProtectionToken()
  {
    return
      this._cache.CacheDriver(FunctionProtectionTokenInfo.GetKey(), list => FunctionProtectionTokenInfo.GetInstance(this._database.InnDatabase))?.TokenValue;
  }
}
