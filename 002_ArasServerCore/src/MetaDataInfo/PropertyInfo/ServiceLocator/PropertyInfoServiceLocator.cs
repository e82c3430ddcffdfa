/*
 * Holds one static, settable query-builder factory provider shared by all callers; setting it
 * replaces the instance for every later lookup.
 */
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Core.MetaDataInfo.PropertyInfo.ServiceLocator;

internal static class PropertyInfoServiceLocator
{
    internal static IPropertyInfoSqlQueryBuilderFactoryProvider PropertyInfoSqlQueryBuilderFactoryProvider { get; set; } = new PropertyInfoSqlQueryBuilderFactoryProvider();
}
