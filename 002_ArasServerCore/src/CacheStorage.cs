/*
 * Implements a key/value object store on top of the cache, holding each object as an ObjectInfo
 * entry read back through GetObjectInfo. Reads pass a null default. A write clears the entry and
 * then calls GetObjectInfo with the new value as the default, so the value reaches the factory for
 * the fresh entry.
 */
using System.Collections;
using IDatabase = Aras.Server.Core.Abstractions.IDatabase;
using IStorage = Aras.Common.IStorage;

namespace Aras.Server.Core;

/// <summary>
/// Stored objects belong to the Metadata segment, so they clear with metadata.
/// </summary>
[CacheDependency(CacheSegmentType.Metadata, typeof(ObjectInfo), "GetItemTypeDependencies")]
internal class CacheStorage : IStorage
{
  private readonly ICache _cache;
  private readonly IDatabase _database;

  public CacheStorage(ICache cache, IDatabase database)
  {
    this._cache = cache;
    this._database = database;
  }

  public ObjectInfo GetObjectInfo(string key, object defaultValue)
  {
    if (string.IsNullOrEmpty(key))
    {
      return null;
    }

    // The cache key pairs the method name with the storage key, while the factory receives the key
    // and the default value as a separate list.
    var metaParams = new ArrayList(2)
    {
      "GetObjectInfo",
      key
    };
    var sourceData = new ArrayList(2)
    {
      key,
      defaultValue
    };

    return _cache.CacheDriver(metaParams, _ => CacheHelper.GetObjectInfo(sourceData));
  }

  public object GetObject(string key)
  {
    return GetObjectInfo(key, null).Value;
  }

  public void SetObject(string key, object value)
  {
    // Removal comes first so that the following GetObjectInfo call cannot return the previous
    // entry in place of the new value.
    RemoveObjectImpl(key);

    GetObjectInfo(key, value);
  }

  private void RemoveObjectImpl(string key)
  {
    _cache.ClearCachedItem("ObjectInfo", new[] { key });
  }

  public void RemoveObject(string key)
  {
    RemoveObjectImpl(key);
  }

  public string StorageId => this._database.Id;
}
