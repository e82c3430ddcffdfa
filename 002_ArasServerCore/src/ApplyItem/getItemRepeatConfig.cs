/*
 * Maps the GetItemRepeatConfig action to IGetItemRepeatConfigModule, a separate service from
 * IGetItem. The handler only forwards the input and output documents.
 */
using System.Xml;
using Aras.Mediator;
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Core.ApplyItem;

[ItemAction("GetItemRepeatConfig")]
internal sealed record GetItemRepeatConfig(XmlDocument InDom, XmlDocument OutDom) : IAction;

internal sealed class GetItemRepeatConfigHandler(IGetItemRepeatConfigModule getItemRepeatConfig) : IActionHandler<GetItemRepeatConfig>
{
	public void Invoke(GetItemRepeatConfig action) => getItemRepeatConfig.GetItemRepeatConfig(action.InDom, action.OutDom);
}
