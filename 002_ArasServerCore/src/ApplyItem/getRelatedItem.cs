/*
 * Maps the getRelatedItem action to IGetItem.GetRelatedItem; it is tagged only in lower camel case
 * and not as a SOAP action.
 */
using System.Xml;
using Aras.Mediator;
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Core.ApplyItem;

[ItemAction("getRelatedItem")]
internal sealed record GetRelatedItem(XmlDocument InDom, XmlDocument OutDom) : IAction;

internal sealed class GetRelatedItemHandler(IGetItem getItem) : IActionHandler<GetRelatedItem>
{
	public void Invoke(GetRelatedItem action) => getItem.GetRelatedItem(action.InDom, action.OutDom);
}
