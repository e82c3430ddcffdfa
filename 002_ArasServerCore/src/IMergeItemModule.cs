/*
 * Declares merge entry points. The response document is passed by ref, and one overload adds
 * AddItemImplementationAdditionalInfo.
 */
using System.Xml;

namespace Aras.Server.Core
{
    internal interface IMergeItemModule
    {
        void MergeItem(XmlDocument itemDom, ref XmlDocument responseDom);
        void MergeItem(XmlDocument itemDom, AddItemInternal.AddItemImplementationAdditionalInfo additionalItemInfo, ref XmlDocument responseDom);
    }
}
