/*
 * Fetches an Item by a criteria name and value within an item type and a select attribute. An
 * overload also takes a levels attribute.
 */
using Aras.IOM;

// ReSharper disable once CheckNamespace
namespace Aras.Server.Core.DynamicProductNavigation
{
    internal interface IDynamicProductNavigationDataLayer
    {
        Item GetItem(string criteriaName, string criteriaValue, string itemType, string selectAttribute);
        Item GetItem(string criteriaName, string criteriaValue, string itemType, string selectAttribute, string levelsAttribute);
    }
}
