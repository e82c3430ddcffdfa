/*
 * Binds the "create" item action and the CreateItem SOAP action to a record whose handler hands
 * both documents to the injected ICreateItemModule.
 */
using System.Xml;
using Aras.Mediator;
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Core.ApplyItem;

[ItemAction("create")]
[SoapAction("CreateItem")]
internal sealed record CreateItem(XmlDocument InDom, XmlDocument OutDom) : IAction;

internal sealed class CreateItemHandler : IActionHandler<CreateItem>
{
    private readonly ICreateItemModule _createItem;

    public CreateItemHandler(ICreateItemModule createItem)
    {
        _createItem = createItem;
    }

    public void Invoke(CreateItem action)
    {
        _createItem.CreateItem(action.InDom, action.OutDom);
    }
}
