using System.Xml;

namespace Aras.Server.Core.Abstractions.Internal
{
    /// <summary>
    /// Loads item types, checks classification, and creates new items and relationships.
    /// </summary>
    internal interface IItemTypeModule
    {
        /// <summary>
        /// Writes into outDom the ItemType the request names, with what the client needs to show it.
        /// </summary>
        void GetItemTypeForClient(XmlDocument inDom, XmlDocument outDom);
        IInnovatorDataSet GetAllItemTypesFromDatabase();
        /// <summary>
        /// Returns a string result of checking the item's classification against itemType.
        /// </summary>
        string ValidateClassification(ItemTypeInfo itemType, XmlElement item);
        void NewItem(XmlDocument itemDom, XmlDocument responseDom);
        /// <summary>
        /// Creates a relationship from sourceItem to relatedItemId and returns its element.
        /// </summary>
        XmlElement CreateNewRelationship(string itemTypeName, XmlElement sourceItem, string relatedItemId, XmlDocument responseDom);
    }
}
