/*
 * Handles the update item action, also exposed as the UpdateItem SOAP action, by handing the input
 * and output documents to the update-item service.
 */
namespace Aras.Server.Core.ApplyItem;

using Aras.Mediator;
using Aras.Server.Core.Abstractions.Internal;
using System.Xml;

[ItemAction("update")]
[SoapAction("UpdateItem")]
internal sealed record UpdateItem(XmlDocument InDom, XmlDocument OutDom) : IAction;
internal sealed class UpdateItemHandler(IUpdateItem updateItem) : IActionHandler<UpdateItem>
{
    public void Invoke(UpdateItem action)
    {
        updateItem.UpdateItem(action.InDom, action.OutDom);
    }
}
