/*
 * Maps the unlock item action and the UnlockItem SOAP action to ILockUnlock.UnlockItem. Besides
 * the two documents, the record can carry optional extra information for the unlock.
 */
using System.Xml;
using Aras.Mediator;
using Aras.Server.Core.Abstractions.Internal;
using static Aras.Server.Core.LockUnlock;

namespace Aras.Server.Core.ApplyItem;

[ItemAction("unlock")]
[SoapAction("UnlockItem")]
internal sealed record UnlockItem(
	XmlDocument InDom,
	XmlDocument OutDom,
	AddItemInternal.AddItemImplementationAdditionalInfo? AddItemAdditionalInfo,
	LockUnlockItemAdditionalInfo? LockUnlockItemAdditionalInfo) : IAction
{
	/// <summary>
	/// With only the two documents, both extra-information values are null, so UnlockItem receives
	/// null for its third argument.
	/// </summary>
	public UnlockItem(XmlDocument inDom, XmlDocument outDom) : this(inDom, outDom, null, null)
	{
	}
}

internal sealed class UnlockItemHandler(ILockUnlock addItem) : IActionHandler<UnlockItem>
{
	public void Invoke(UnlockItem action) => addItem.UnlockItem(action.InDom, action.OutDom, action.LockUnlockItemAdditionalInfo);
}
