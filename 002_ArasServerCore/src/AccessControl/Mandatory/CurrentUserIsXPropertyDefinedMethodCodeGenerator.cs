/*
 * Specialises the XProperty definition check for the signed-in user. The target item type is
 * always loaded from the item type cache by UserItemTypeId, and the base class's SQL addresses it
 * through the user table alias. The remaining dependencies pass straight to the base.
 */
using Aras.QueryBuilder;
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Core.AccessControl.Mandatory
{
    internal sealed class CurrentUserIsXPropertyDefinedMethodCodeGenerator : IsXPropertyDefinedMethodCodeGenerator
    {
        /// <summary>
        /// The same id as in CurrentUserIsClassifiedByXClassMethodCodeGenerator, so both user
        /// generators resolve the same item type.
        /// </summary>
        private const string UserItemTypeId = "45E899CD2859442982EB22BB2DF683E5";
        private readonly ICacheItemType _itemTypeCache;
        
        public static MethodDefinition Definition { get; } =
            new(@"MacPolicy.CurrentUser.IsXPropertyDefined", ConstantType.Instance);
        
        protected override string TargetTableAlias { get; } = "user";
        
        public CurrentUserIsXPropertyDefinedMethodCodeGenerator(ICacheItemType itemTypeCache, IXProperties xProperties,
            InnovatorDatabase database, IErrorLookup errorLookup) : base(xProperties, database, errorLookup)
        {
            _itemTypeCache = itemTypeCache;
        }
        
        protected override ItemTypeInfo GetCallTargetItemType(MethodCallExpression expression, MethodGeneratorContext context)
        {
            return _itemTypeCache.GetItemType(CriteriaType.Id, UserItemTypeId);
        }
    }
}
