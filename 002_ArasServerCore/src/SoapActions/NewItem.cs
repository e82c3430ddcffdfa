/*
 * Routes the NewItem SOAP action to a handler that passes the request and response documents to
 * the injected item-type module.
 */
using Aras.Mediator;
using Aras.Server.Core.Abstractions.Internal;
using System.Xml;

namespace Aras.Server.Core.SoapActions;

[SoapAction("NewItem")]
internal sealed record NewItem(XmlDocument InDom, XmlDocument OutDom) : IAction;

internal sealed class NewItemHandler(IItemTypeModule itemTypeModule) : IActionHandler<NewItem>
{
    private readonly IItemTypeModule _itemTypeModule = itemTypeModule;

    public void Invoke(NewItem action)
    {
        _itemTypeModule.NewItem(action.InDom, action.OutDom);
    }
}
