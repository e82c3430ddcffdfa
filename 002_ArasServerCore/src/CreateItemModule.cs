/*
 * Looks the item up first and adds it only when the lookup fails; the two-argument overload passes
 * no additional add information.
 */
using System.Xml;
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Core;

internal class CreateItemModule(IAddItem addItem, IGetItem getItem) : ICreateItemModule
{
    public void CreateItem(XmlDocument itemDom, XmlDocument responseDom)
    {
        CreateItem(itemDom, null, responseDom);
    }

    public void CreateItem(
        XmlDocument itemDom,
        AddItemInternal.AddItemImplementationAdditionalInfo additionalItemInfo,
        XmlDocument responseDom)
    {
        getItem.GetItem(itemDom, responseDom);

        // An empty response or any SOAP fault from the get counts as not found, and AddItem then
        // receives the same responseDom.
        if (Soap.HasAnyFault(responseDom) || string.IsNullOrEmpty(responseDom.InnerXml))
            addItem.AddItem(itemDom, additionalItemInfo, responseDom);
    }
}
