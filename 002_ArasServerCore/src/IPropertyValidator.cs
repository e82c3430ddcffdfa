/*
 * Declares property checks: a regex property for reserved-word name validation, a name validity
 * test, a test of whether one property definition can be customized into another, a basket-task
 * type check, and a pattern mismatch test.
 */
using System.Text.RegularExpressions;

namespace Aras.Server.Core
{
    internal interface IPropertyValidator
    {
        Regex PropertyNameValidationByReservedWordsRegex { get; }
        bool IsPropertyNameValid(string propertyName);
        bool CanBeCustomizedSuchWay(PropertyInfo originalPropertyInfo, PropertyInfo newPropertyInfo);
        void CheckThatItemPropertyIsNotOfTypeInBasketTask(string dataSource, string sourceId);
        bool TestForPatternMistmatch(ItemTypeInfo itemType, PropertyInfo propertyInfo, string propValue);
    }
}
