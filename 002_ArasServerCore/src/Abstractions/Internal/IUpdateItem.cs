/*
 * Updates items from request documents, optionally driven by UpdateItemInstructions and an
 * explicit id list, and updates one property's data source.
 */
using System.Xml;

namespace Aras.Server.Core.Abstractions.Internal
{
    internal interface IUpdateItem
    {
        void UpdateItem(XmlDocument itemDom, XmlDocument responseDom);
        /// <summary>
        /// directlyInDB chooses whether the new value is written straight to the database.
        /// </summary>
        void UpdateDataSourceForProperty(string sourceId, string propertyName, string newValue, bool directlyInDB);
        void UpdateItem_Implementation(XmlDocument itemDom, XmlDocument responseDom, UpdateItemInstructions instructions, string[] idsToUpdate);
        void UpdateItem(XmlDocument itemDom, UpdateItemInstructions instructions, XmlDocument responseDom);
        /// <summary>
        /// Builds one command parameter for an insert from an arguments object.
        /// </summary>
        InnovatorDBCommandParameter GetDBCommandParameterForInsert(BaseGetDbCommandParameterArgs args);
    }
}
