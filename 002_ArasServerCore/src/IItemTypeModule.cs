/*
 * Declares item type operations: a read over request and response documents, a database read of
 * all item types as a data set, and a classification check that returns a string. It also covers
 * new item creation and building a relationship element inside a response document.
 */
using System.Xml;
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Core
{
    internal interface IItemTypeModule
    {
        void GetItemTypeForClient(XmlDocument inDom, XmlDocument outDom);
        IInnovatorDataSet GetAllItemTypesFromDatabase();
        string ValidateClassification(ItemTypeInfo itemType, XmlElement item);
        void NewItem(XmlDocument itemDom, XmlDocument responseDom);
        XmlElement CreateNewRelationship(string itemTypeName, XmlElement sourceItem, string relatedItemId, XmlDocument responseDom);
    }
}
