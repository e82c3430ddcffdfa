/*
 * Delegate for promoting matching items to a named state with comments.
 */
namespace Aras.Server.Core
{
    internal delegate void PromoteItemDefaultImplementation(ItemTypeInfo itemType, ItemCriteria itemCriteria, string toStateName, string comments);
}
