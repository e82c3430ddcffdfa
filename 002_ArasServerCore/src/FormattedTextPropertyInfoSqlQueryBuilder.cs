/*
 * Formatted-text properties build SQL exactly as text properties do, with nothing overridden.
 */
namespace Aras.Server.Core
{
    internal class FormattedTextPropertyInfoSqlQueryBuilder : TextPropertyInfoSqlQueryBuilder
    {
        internal FormattedTextPropertyInfoSqlQueryBuilder(PropertyInfo propertyInfo) : base(propertyInfo) { }
    }
}
