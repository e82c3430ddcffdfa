/*
 * Action record: the added ItemType element and table name, handed to its handler, which returns
 * the final table name.
 */
using System.Xml;
using Aras.Mediator;

namespace Aras.Server.Core.MetaData.ItemType.Events.ItemType
{
    internal sealed record ExecuteItemTypeAfterAddEvent(
        XmlElement Item,
        string ItemTypeTableName) : IAction<string>
    {
    }
}
