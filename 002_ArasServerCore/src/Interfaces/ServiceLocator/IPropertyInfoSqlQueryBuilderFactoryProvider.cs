/*
 * Finds the builder factory for a PropertyInfo and registers factories by PropertyInfo subtype,
 * returning a bool from registration.
 */
namespace Aras.Server.Core.Interfaces.ServiceLocator
{
    internal interface IPropertyInfoSqlQueryBuilderFactoryProvider
    {
        IPropertyInfoSqlQueryBuilderFactory GetPropertyInfoSqlQueryBuilderFactory(PropertyInfo propertyInfo);
        bool RegisterFactory<T>(IPropertyInfoSqlQueryBuilderFactory value) where T : PropertyInfo;
    }
}
