/*
 * Merges an item from itemDom; one overload may replace responseDom through ref, the other takes
 * add-item options and fills the given responseDom.
 */
using System.Xml;
using static Aras.Server.Core.AddItemInternal;

namespace Aras.Server.Core.Abstractions.Internal
{
    internal interface IMergeItemModule
    {
        void MergeItem(XmlDocument itemDom, ref XmlDocument responseDom);
        void MergeItem(XmlDocument itemDom, AddItemImplementationAdditionalInfo additionalItemInfo, XmlDocument responseDom);
    }
}
