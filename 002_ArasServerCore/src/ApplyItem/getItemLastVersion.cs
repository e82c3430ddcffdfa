/*
 * Maps the getItemLastVersion action to IGetItem.GetItemLastVersion; the attributes tag it in both
 * casings and as a SOAP action. The handler keeps no state and only hands over both documents.
 */
using System.Xml;
using Aras.Mediator;
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Core.ApplyItem;

[ItemAction("getItemLastVersion")]
[ItemAction("GetItemLastVersion")]
[SoapAction("GetItemLastVersion")]
internal sealed record GetItemLastVersion(XmlDocument InDom, XmlDocument OutDom) : IAction;

internal sealed class GetItemLastVersionHandler(IGetItem getItem) : IActionHandler<GetItemLastVersion>
{
	public void Invoke(GetItemLastVersion action) => getItem.GetItemLastVersion(action.InDom, action.OutDom);
}
