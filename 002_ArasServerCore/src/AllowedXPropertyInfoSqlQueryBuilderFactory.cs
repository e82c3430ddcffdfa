/*
 * Builds SQL query builders for AllowedXProperty values by handing the property's
 * XPropertyDefinitionInfo to whatever factory the provider has registered for it, then wrapping
 * that inner builder with the injected _createBuilder delegate to produce a TBuilder. Any other
 * kind of PropertyInfo yields null, so callers can try this factory and fall back to another.
 */
using System;
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Core
{
    internal class AllowedXPropertyInfoSqlQueryBuilderFactory<TBuilder> : IPropertyInfoSqlQueryBuilderFactory where TBuilder : AllowedXPropertySqlQueryBuilder
    {
        private readonly IPropertyInfoSqlQueryBuilderFactoryProvider _propertyInfoSqlQueryBuilderFactoryProvider;
#pragma warning disable SA1205 // Partial elements should declare access
        private readonly Func<PropertyInfoSqlQueryBuilder, TBuilder> _createBuilder;
#pragma warning restore SA1205 // Partial elements should declare access

        public AllowedXPropertyInfoSqlQueryBuilderFactory(IPropertyInfoSqlQueryBuilderFactoryProvider propertyInfoSqlQueryBuilderFactoryProvider, Func<PropertyInfoSqlQueryBuilder, TBuilder> createBuilder)
        {
            _propertyInfoSqlQueryBuilderFactoryProvider = propertyInfoSqlQueryBuilderFactoryProvider;
            _createBuilder = createBuilder;
        }

        public PropertyInfoSqlQueryBuilder GetSqlQueryBuilder(PropertyInfo propertyInfo)
        {
            if (propertyInfo == null)
            {
                throw new ArgumentNullException(nameof(propertyInfo));
            }

            var allowedXProperty = propertyInfo as AllowedXProperty;

            // The inner factory is chosen by the runtime type of XPropertyDefinitionInfo; if none
            // is registered for that type, the provider throws KeyNotFoundException rather than
            // returning null.
            return allowedXProperty != null
                ? _createBuilder(
                    _propertyInfoSqlQueryBuilderFactoryProvider.GetPropertyInfoSqlQueryBuilderFactory(allowedXProperty.XPropertyDefinitionInfo).GetSqlQueryBuilder(allowedXProperty.XPropertyDefinitionInfo))
                : null;
        }
    }
}
