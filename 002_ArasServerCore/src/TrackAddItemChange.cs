/*
 * Mediator action asking that newly added items of one item type be recorded as changes.
 */
using Aras.Mediator;

namespace Aras.Server.Core;
internal sealed record TrackAddItemChange(ItemTypeInfo ItemTypeInfo, string[] ItemIds)
    : IAction
{
    /// <summary>
    /// Convenience form for one item, wrapping the id in a one-element array.
    /// </summary>
    internal TrackAddItemChange(ItemTypeInfo itemTypeInfo, string itemId)
        : this(itemTypeInfo, [itemId])
    {
    }
}
