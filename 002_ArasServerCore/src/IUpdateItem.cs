/*
 * Declares item updates. They include a plain request and response form and overloads that add
 * UpdateItemInstructions and ids to update. They also cover a data source update for one property
 * with a directlyInDB flag, and building a command parameter for insert.
 */
using System.Xml;

namespace Aras.Server.Core
{
    internal interface IUpdateItem
    {
        void Initialize();
        void UpdateItem(XmlDocument itemDom, XmlDocument responseDom);
        void UpdateDataSourceForProperty(string sourceId, string propertyName, string newValue, bool directlyInDB);
        void UpdateItem_Implementation(XmlDocument itemDom, XmlDocument responseDom, UpdateItemInstructions instructions, string[] idsToUpdate);
        void UpdateItem(XmlDocument itemDom, UpdateItemInstructions instructions, XmlDocument responseDom);
        InnovatorDBCommandParameter GetDBCommandParameterForInsert(BaseGetDbCommandParameterArgs args);
    }
}
