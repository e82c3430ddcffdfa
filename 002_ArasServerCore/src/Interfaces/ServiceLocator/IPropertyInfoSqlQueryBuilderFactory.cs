/*
 * Returns a PropertyInfoSqlQueryBuilder for the given PropertyInfo.
 */
namespace Aras.Server.Core.Interfaces.ServiceLocator
{
    internal interface IPropertyInfoSqlQueryBuilderFactory
    {
        PropertyInfoSqlQueryBuilder GetSqlQueryBuilder(PropertyInfo propertyInfo);
    }
}
