using System.Xml;

namespace Aras.Server.Core.Abstractions.Internal
{
    /// <summary>
    /// Adds items and relationships through the AML engine.
    /// </summary>
    internal interface IAddItem
    {
        void AddItem(XmlDocument itemDom, XmlDocument responseDom);
        /// <summary>
        /// Takes extra add information in addition to the input and output documents.
        /// </summary>
        void AddItem(XmlDocument inDom, AddItemInternal.AddItemImplementationAdditionalInfo additionalItemInfo, XmlDocument outDom);
        /// <summary>
        /// Adds the items of inDom as relationships of an item of the type parentTypeName.
        /// </summary>
        void AddItemEx(XmlDocument inDom, XmlDocument outDom, string parentTypeName);
        /// <summary>
        /// Registers an item type that has just been added as a relationship type.
        /// </summary>
        void RegisterNewIsRelationshipItemType(string itemTypeId);
    }
}
