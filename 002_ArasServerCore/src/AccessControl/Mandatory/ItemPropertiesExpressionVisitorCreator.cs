/*
 * Factory that holds the xProperties service, the permissions cache and the item attribute SQL
 * generator, and passes them together with the requested entity type and item type to each new
 * ItemPropertiesExpressionVisitor.
 */
namespace Aras.Server.Core.AccessControl.Mandatory
{
  internal class ItemPropertiesExpressionVisitorCreator : IItemPropertiesExpressionVisitorCreator
{
  private readonly IXProperties _xProperties;
  private readonly ICachePermissions _cachePermissions;
  private readonly IUserIdItemIdItemAttributeSqlGenerator _itemAttributeSqlGenerator;

  public ItemPropertiesExpressionVisitorCreator(IXProperties xProperties, ICachePermissions cachePermissions, IUserIdItemIdItemAttributeSqlGenerator itemAttributeSqlGenerator)
  {
    _xProperties = xProperties;
    _cachePermissions = cachePermissions;
    _itemAttributeSqlGenerator = itemAttributeSqlGenerator;
  }

  /// <summary>
  /// Each call returns a new visitor instance; only the injected services are shared between
  /// instances.
  /// </summary>
  public ItemPropertiesExpressionVisitor Create(CurrentEntityType entityType, ItemTypeInfo itemTypeInfo)
  {
    return new ItemPropertiesExpressionVisitor(_xProperties, _cachePermissions, _itemAttributeSqlGenerator, itemTypeInfo, entityType);
  }
}
}
