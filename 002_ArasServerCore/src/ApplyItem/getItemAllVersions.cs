/*
 * Maps the getItemAllVersions action to IGetItem.GetItemAllVersions; the attributes tag it in both
 * casings and as a SOAP action. The handler keeps no state and only hands over both documents.
 */
using System.Xml;
using Aras.Mediator;
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Core.ApplyItem;

[ItemAction("getItemAllVersions")]
[ItemAction("GetItemAllVersions")]
[SoapAction("GetItemAllVersions")]
internal sealed record GetItemAllVersions(XmlDocument InDom, XmlDocument OutDom) : IAction;

internal sealed class GetItemAllVersionsHandler(IGetItem getItem) : IActionHandler<GetItemAllVersions>
{
	public void Invoke(GetItemAllVersions action) => getItem.GetItemAllVersions(action.InDom, action.OutDom);
}
