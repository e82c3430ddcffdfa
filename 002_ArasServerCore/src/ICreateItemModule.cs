using System.Xml;

namespace Aras.Server.Core
{
    /// <summary>
    /// Both overloads take the documents by ref, so the caller's variables may refer to new
    /// documents afterwards.
    /// </summary>
    internal interface ICreateItemModule
    {
        void CreateItem(ref XmlDocument itemDom, ref XmlDocument responseDom);
        void CreateItem(ref XmlDocument itemDom, AddItemInternal.AddItemImplementationAdditionalInfo additionalItemInfo,
          ref XmlDocument responseDom);
    }
}
