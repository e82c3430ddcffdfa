/*
 * Serves permission metadata through the shared cache: allowed permission lists per item type,
 * single permissions, the ids of item types under mandatory access control, policy environment
 * attributes and item attributes. Each getter passes the cache a key derived from its argument and
 * a lambda that ignores its parameter. That lambda builds the value from the captured argument and
 * the database. GetItemAttributeByName does not query by name; it searches the cached attribute
 * collection returned by GetItemAttributes.
 */
using Aras.Server.Core.AccessControl.Mandatory;

namespace Aras.Server.Core;

[CacheDependency(CacheSegmentType.Metadata, typeof(PermissionsList), "GetItemTypeDependencies"),
 CacheDependency(CacheSegmentType.Metadata, typeof(EnvironmentAttributeList), "GetItemTypeDependencies"),
 CacheDependency(CacheSegmentType.Metadata, typeof(MacControlledItemTypeIds), "GetItemTypeDependencies"),
 CacheDependency(CacheSegmentType.Metadata, typeof(ItemAttributeList), "GetItemTypeDependencies"),
 CacheDependency(CacheSegmentType.Metadata, typeof(PermissionInfo), "GetItemTypeDependencies")]
internal class CachePermissions : ICachePermissions
{
  private readonly ICache _cache;
  private readonly IDatabase _database;

  public CachePermissions(ICache cache, IDatabase database)
  {
    _cache = cache;
    _database = database;
  }

  public PermissionsList GetAllowedPermissionsList(string itemTypeId)
  {
    return _cache.CacheDriver(PermissionsList.GetKey(itemTypeId), x => PermissionsList.GetInstance(itemTypeId, _database.InnDatabase));
  }

  public PermissionInfo GetPermissionById(string permissionId)
  {
    return _cache.CacheDriver(PermissionInfo.GetKey(permissionId), x => PermissionInfo.GetInstance(permissionId, _database.InnDatabase));
  }

  public IReadOnlyCollection<string> GetMandatoryControlledItemTypeIds()
  {
    return _cache.CacheDriverNotNull(MacControlledItemTypeIds.GetKey(), x => MacControlledItemTypeIds.GetInstance(_database));
  }

  public IReadOnlyCollection<EnvironmentAttributeInfo> GetPolicyAccessEnvironmentAttributes()
  {
    return _cache.CacheDriverNotNull(EnvironmentAttributeList.GetKey(), x => EnvironmentAttributeList.GetInstance(_database));
  }

  public IReadOnlyCollection<ItemAttributeInfo> GetItemAttributes()
  {
    return _cache.CacheDriverNotNull(ItemAttributeList.GetKey(), x => ItemAttributeList.GetInstance(_database));
  }

  public ItemAttributeInfo GetItemAttributeByName(string itemAttributeNameToSearch)
  {
    var itemAttributes = this.GetItemAttributes();
    // Names compare case-insensitively and the first match wins. A missing name or a null
    // collection yields null.
    return itemAttributes?.FirstOrDefault(x => string.Equals(x.Name, itemAttributeNameToSearch, StringComparison.OrdinalIgnoreCase));
  }
}
