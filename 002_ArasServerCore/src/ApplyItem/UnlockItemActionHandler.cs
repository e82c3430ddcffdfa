/*
 * Handles the unlock item action and the UnlockItem SOAP action, with or without lock-unlock
 * additional info.
 */
using System.Xml;
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Core.ApplyItem;

[ItemAction("unlock")]
[SoapAction("UnlockItem")]
internal sealed class UnlockItemActionHandler : IActionHandler, IItemActionWithAdditionalInfoHandler
{
    private readonly ILockUnlock _lockUnlock;

    public UnlockItemActionHandler(ILockUnlock addItem)
    {
        _lockUnlock = addItem;
    }

    public void Apply(XmlDocument inDom, XmlDocument outDom)
    {
        // Without additional info, null is passed in its place.
        _lockUnlock.UnlockItem(inDom, outDom, null);
    }

    public void Apply(
        XmlDocument inDom,
        XmlDocument outDom,
        AddItemInternal.AddItemImplementationAdditionalInfo addItemAdditionalInfo,
        LockUnlock.LockUnlockItemAdditionalInfo lockUnlockItemAdditionalInfo)
    {
        // addItemAdditionalInfo is not used; only lockUnlockItemAdditionalInfo reaches UnlockItem.
        _lockUnlock.UnlockItem(inDom, outDom, lockUnlockItemAdditionalInfo);
    }
}
