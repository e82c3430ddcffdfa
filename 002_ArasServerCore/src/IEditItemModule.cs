/*
 * Declares item editing, optionally guided by EditItemInstructions, into a response document.
 */
using System.Xml;

namespace Aras.Server.Core.Abstractions.Internal
{
    internal interface IEditItemModule
    {
        void EditItem(XmlDocument itemDom, XmlDocument responseDom);
        void EditItem(XmlDocument itemDom, EditItemInstructions instaructions, XmlDocument responseDom);
    }
}
