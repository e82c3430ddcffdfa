/*
 * Creates the SQL query builder matching a given PropertyInfo.
 */
namespace Aras.Server.Core.Abstractions.Internal;

internal interface IPropertyInfoSqlQueryBuilderFactory
{
    PropertyInfoSqlQueryBuilder GetSqlQueryBuilder(PropertyInfo propertyInfo);
}
