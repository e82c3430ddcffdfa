/*
 * Adds no behaviour of its own; every hook falls through to the base item-type events.
 */
namespace Aras.Server.Core
{
    class ItemTypeFileContainerLocatorInfoEvents : ItemTypeInfoEvents
    {
        internal ItemTypeFileContainerLocatorInfoEvents(ItemTypeInfo itemTypeInfoModel) : base(itemTypeInfoModel) { }
    }
}
