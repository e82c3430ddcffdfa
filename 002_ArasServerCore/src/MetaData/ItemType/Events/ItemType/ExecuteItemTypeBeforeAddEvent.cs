/*
 * Action record carrying the ItemType being added and the document collecting before-add errors.
 */
using System.Xml;
using Aras.Mediator;

namespace Aras.Server.Core.MetaData.ItemType.Events.ItemType
{
    internal sealed record ExecuteItemTypeBeforeAddEvent(
        XmlElement Item,
        XmlDocument ErrorDom) : IAction
    {
    }
}
