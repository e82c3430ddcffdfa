/*
 * Supplies SQL query builders for AllowedXProperty values by wrapping the builder chosen for the
 * property's XPropertyDefinitionInfo. The injected provider picks a factory for that definition,
 * and that factory builds the inner builder that AllowedXPropertySqlQueryBuilder wraps.
 */
using System;
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Core
{
    internal class AllowedXPropertyInfoSqlQueryBuilderFactory : IPropertyInfoSqlQueryBuilderFactory
    {
        private readonly IPropertyInfoSqlQueryBuilderFactoryProvider _propertyInfoSqlQueryBuilderFactoryProvider;

        public AllowedXPropertyInfoSqlQueryBuilderFactory(IPropertyInfoSqlQueryBuilderFactoryProvider propertyInfoSqlQueryBuilderFactoryProvider)
        {
            _propertyInfoSqlQueryBuilderFactoryProvider = propertyInfoSqlQueryBuilderFactoryProvider;
        }

        public PropertyInfoSqlQueryBuilder GetSqlQueryBuilder(PropertyInfo propertyInfo)
        {
            if (propertyInfo == null)
            {
                throw new ArgumentNullException(nameof(propertyInfo));
            }

            if (propertyInfo is AllowedXProperty xProperty)
            {
                return new AllowedXPropertySqlQueryBuilder(
                    _propertyInfoSqlQueryBuilderFactoryProvider
                        .GetPropertyInfoSqlQueryBuilderFactory(xProperty.XPropertyDefinitionInfo)
                        .GetSqlQueryBuilder(xProperty.XPropertyDefinitionInfo));
            }

            // Any other PropertyInfo type gives null rather than an exception, so callers have to
            // check the result.
            return null;
        }
    }
}
