using System;
using Aras.QueryBuilder;

namespace Aras.Server.Core.AccessControl.Mandatory
{
    /// <summary>
    /// Visitor over policy conditions that gathers what must be loaded for one entity (the current
    /// item or the current user) of an item type before the condition lambdas can run on it, made
    /// by <see cref="ItemPropertiesExpressionVisitorCreator"/>. Values of the other entity are
    /// left out.
    /// </summary>
    internal sealed class ItemPropertiesExpressionVisitor : ExpressionVisitorEmpty
    {
        private const string IdPropertyName = "id";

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

        /// <summary>
        /// What the visited conditions read, gathered over every condition this visitor visits.
        /// </summary>
        public MacPropertiesContainer PropertiesContainer { get; } = new MacPropertiesContainer();

        /// <summary>
        /// An xProperty goes to the xProperties, a property to the properties with its .NET type,
        /// and an item attribute to the attributes with the SQL that reads its values.
        /// </summary>
        public override void Visit(Property property)
        {
            var queryItem = property.QueryItemProperty.QueryItem;
            if (CurrentEntityTypeGetter.GetEntityType(queryItem.Alias) != _entityType)
            {
                return;
            }

            var name = property.QueryItemProperty.Name;
            var propertyInfo = _xProperties.GetPropertyInfoForItemType(queryItem.ItemTypeId, name);
            if (propertyInfo is AllowedXProperty xProperty)
            {
                PropertiesContainer.XProperties.Add(xProperty);
            }
            else if (propertyInfo != null)
            {
                PropertiesContainer.Properties.TryAdd(name, NetTypeConverter.GetNetType(propertyInfo.DataType, propertyInfo.IsRequired));
            }
            else if (!PropertiesContainer.Attributes.ContainsKey(name))
            {
                var attribute = _cachePermissions.GetItemAttributeByName(name)
                    ?? throw new InvalidOperationException(FormattableString.Invariant($"Unknown property: {name}"));
                var definition = attribute.FindItemAttributeDefinition(_itemTypeInfo);
                PropertiesContainer.Attributes.Add(name, new MacDerivedAttributeInfo(definition.PropertyName,
                    _itemAttributeSqlGenerator.Generate(attribute, _itemTypeInfo, _entityType), NetTypeConverter.GetNetType(attribute.Type)));
            }
        }

        /// <summary>
        /// xClass and xProperty-defined checks of the entity are loaded by their own queries; the
        /// identity checks of the user need the user's id, and the visibility check of the item the
        /// identities that see it.
        /// </summary>
        public override void Visit(MethodCallExpression expression)
        {
            var methodName = (string)expression.MethodName;
            var isOfEntity = methodName.StartsWith(_entityType == CurrentEntityType.CurrentUser ? "MacPolicy.CurrentUser." : "MacPolicy.CurrentItem.", StringComparison.Ordinal);
            if (isOfEntity && methodName.EndsWith(".IsClassifiedByXClass", StringComparison.Ordinal))
            {
                PropertiesContainer.IsClassifiedByXClassConditions.Add(expression);
            }
            else if (isOfEntity && methodName.EndsWith(".IsXPropertyDefined", StringComparison.Ordinal))
            {
                PropertiesContainer.IsXPropertyDefinedConditions.Add(expression);
            }
            else if (methodName == "MacPolicy.CurrentItem.HasUserVisibilityPolicyAccess" && _entityType == CurrentEntityType.CurrentItem)
            {
                PropertiesContainer.UserVisibilityPolicySql = UserVisibilityPolicySql.Get(_itemTypeInfo.Name);
            }
            else if ((methodName == "MacPolicy.CurrentUser.IsMemberOf" || methodName == "MacPolicy.CurrentItem.HasUserVisibilityPolicyAccess")
                     && _entityType == CurrentEntityType.CurrentUser)
            {
                PropertiesContainer.Properties.TryAdd(IdPropertyName, typeof(string));
            }
        }
    }
}
