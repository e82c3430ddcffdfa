/*
 * Immutable holder for a selected property name, an SQL string and the CLR type of the property
 * value.
 */
using Aras.QueryBuilder;

namespace Aras.Server.Core;

internal class MacDerivedAttributeInfo
{
    public MacDerivedAttributeInfo(string selectedProperty, string sql, Type propertyType)
    {
        SelectedProperty = selectedProperty;
        Sql = sql;
        PropertyType = propertyType;
    }

    public string SelectedProperty { get; }
    public string Sql { get; }
    public Type PropertyType { get; }
}
