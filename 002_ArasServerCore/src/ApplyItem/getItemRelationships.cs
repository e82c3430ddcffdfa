/*
 * Maps getItemRelationships, tagged once as an item action and once as a SOAP action with a
 * capital G, to IGetItem.GetItemRelationships, passing both documents through.
 */
using System.Xml;
using Aras.Mediator;
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Core.ApplyItem;

[ItemAction("getItemRelationships")]
[SoapAction("GetItemRelationships")]
internal sealed record GetItemRelationships(XmlDocument InDom, XmlDocument OutDom) : IAction;

internal sealed class GetItemRelationshipsHandler(IGetItem getItem) : IActionHandler<GetItemRelationships>
{
	public void Invoke(GetItemRelationships action) => getItem.GetItemRelationships(action.InDom, action.OutDom);
}
