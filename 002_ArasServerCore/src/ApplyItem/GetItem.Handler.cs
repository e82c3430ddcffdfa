/*
 * Forwards the getItem and GetItem actions to the injected IGetItem service, passing the request
 * and response documents through unchanged.
 */
using System.Xml;
using Aras.Mediator;
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Core.ApplyItem;

[ItemAction("getItem")]
[ItemAction("GetItem")]
internal sealed partial record GetItem : IAction;

internal sealed class GetItemHandler(IGetItem getItem) : IActionHandler<GetItem>
{
	public void Invoke(GetItem action) => getItem.GetItem(action.InDom, action.OutDom);
}
