/*
 * Looks up a builder factory for a PropertyInfo and registers factories keyed by PropertyInfo
 * subtype.
 */
namespace Aras.Server.Core.Abstractions.Internal;

internal interface IPropertyInfoSqlQueryBuilderFactoryProvider
{
    IPropertyInfoSqlQueryBuilderFactory GetPropertyInfoSqlQueryBuilderFactory(PropertyInfo propertyInfo);

    bool RegisterFactory<T>(IPropertyInfoSqlQueryBuilderFactory value) where T : PropertyInfo;
}
