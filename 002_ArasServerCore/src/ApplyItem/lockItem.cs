/*
 * Maps the lock item action and the LockItem SOAP action to ILockUnlock.LockItem, which receives
 * both the request and output documents.
 */
using System.Xml;
using Aras.Mediator;
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Core.ApplyItem;

[ItemAction("lock")]
[SoapAction("LockItem")]
internal sealed record LockItem(XmlDocument InDom, XmlDocument OutDom) : IAction;

internal sealed class LockItemHandler(ILockUnlock lockUnlock) : IActionHandler<LockItem>
{
	public void Invoke(LockItem action) => lockUnlock.LockItem(action.InDom, action.OutDom);
}
