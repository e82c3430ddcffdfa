/*
 * Action record pairing the updated ItemType element with its current database state, for the
 * before-update handler.
 */
using System.Xml;
using Aras.Mediator;

namespace Aras.Server.Core.MetaData.ItemType.Events.ItemType
{
    internal sealed record ExecuteItemTypeBeforeUpdateEvent(
        XmlElement Item,
        UpdatedItemInfoFromDb ItemInfoFromDb) : IAction
    {
    }
}
