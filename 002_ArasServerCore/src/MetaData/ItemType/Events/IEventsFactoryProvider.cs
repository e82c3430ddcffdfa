/*
 * Picks the ICoreItemTypeEventsActionFactory to use for a given item type.
 */
namespace Aras.Server.Core.MetaData.ItemType.Events
{
    internal interface IEventsFactoryProvider
    {
        ICoreItemTypeEventsActionFactory GetFactory(
            ItemTypeInfo itemType);
    }
}
