/*
 * Declares item creation from a request document into a response document.
 */
using System.Xml;

namespace Aras.Server.Core.Abstractions.Internal
{
    internal interface ICreateItemModule
    {
        void CreateItem(XmlDocument itemDom, XmlDocument responseDom);
        /// <summary>
        /// This overload adds the AddItem extra info, which IApplyItem also accepts.
        /// </summary>
        void CreateItem(XmlDocument itemDom, AddItemInternal.AddItemImplementationAdditionalInfo additionalItemInfo,
          XmlDocument responseDom);
    }
}
