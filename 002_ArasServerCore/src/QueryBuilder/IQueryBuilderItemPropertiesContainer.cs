using Aras.IOM;

namespace Aras.Server.Core.QueryBuilder
{
    /// <summary>
    /// Interface for container of common properties to make work with plain and extended QueryItem more easy
    /// </summary>
    internal interface IQueryBuilderItemPropertiesContainer
    {
        /// <summary>
        /// Reads property values of plain and extended query items in the same way.
        /// </summary>
        string GetPropertyValue(string propertyName);
        string GetPropertyKeyedName(string propertyName);
        /// <summary>
        /// Returns false instead of failing when the property is missing.
        /// </summary>
        bool TryGetPropertyValue(string propertyName, out string propertyValue);
    }
}
