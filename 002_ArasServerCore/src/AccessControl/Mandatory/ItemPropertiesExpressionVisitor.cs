using Aras.QueryBuilder;

namespace Aras.Server.Core.AccessControl.Mandatory
{
    /// <summary>
    /// Visitor over a policy condition for the properties of one entity (the current item or the
    /// current user) of an item type, made by <see cref="ItemPropertiesExpressionVisitorCreator"/>.
    /// The collector that runs it is not among the parts, so it visits nothing yet: only what its
    /// creator calls is here.
    /// </summary>
    internal sealed class ItemPropertiesExpressionVisitor : ExpressionVisitorEmpty
    {
        private readonly IXProperties _xProperties;
        private readonly ICachePermissions _cachePermissions;
        private readonly IUserIdItemIdItemAttributeSqlGenerator _itemAttributeSqlGenerator;
        private readonly ItemTypeInfo _itemTypeInfo;
        private readonly CurrentEntityType _entityType;

        public ItemPropertiesExpressionVisitor(IXProperties xProperties, ICachePermissions cachePermissions,
            IUserIdItemIdItemAttributeSqlGenerator itemAttributeSqlGenerator, ItemTypeInfo itemTypeInfo, CurrentEntityType entityType)
        {
            _xProperties = xProperties;
            _cachePermissions = cachePermissions;
            _itemAttributeSqlGenerator = itemAttributeSqlGenerator;
            _itemTypeInfo = itemTypeInfo;
            _entityType = entityType;
        }
    }
}
