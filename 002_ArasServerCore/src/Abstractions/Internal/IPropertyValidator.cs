/*
 * Checks property names, allowed customizations, value patterns, string length, federated flags
 * and data types. Some members return a bool answer; the void ones give no result value.
 */
using System.Text.RegularExpressions;

namespace Aras.Server.Core.Abstractions.Internal
{
    internal interface IPropertyValidator
    {
        Regex PropertyNameValidationByReservedWordsRegex { get; }
        bool IsPropertyNameValid(string propertyName);
        /// <summary>
        /// Compares an original PropertyInfo with a new one and answers whether that customization
        /// is allowed.
        /// </summary>
        bool CanBeCustomizedSuchWay(PropertyInfo originalPropertyInfo, PropertyInfo newPropertyInfo);
        void CheckThatItemPropertyIsNotOfTypeInBasketTask(string dataSource, string sourceId);
        bool TestForPatternMistmatch(ItemTypeInfo itemType, PropertyInfo propertyInfo, string propValue);
        void ValidateStringLength(ItemTypeInfo itemType, PropertyInfo propertyInfo, string propValue);
        void ValidateIsFederatedProperty(string isFederatedAttribute, InnovatorDataType dataType);
        void ValidateDataType(string dataType);
    }
}
