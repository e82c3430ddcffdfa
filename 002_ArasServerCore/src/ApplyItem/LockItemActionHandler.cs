/*
 * Maps the lock item action and the LockItem SOAP action onto ILockUnlock.LockItem.
 */
using System.Xml;
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Core.ApplyItem;

[ItemAction("lock")]
[SoapAction("LockItem")]
internal sealed class LockItemActionHandler : IActionHandler
{
    private readonly ILockUnlock _lockUnlock;

    public LockItemActionHandler(ILockUnlock lockUnlock)
    {
        _lockUnlock = lockUnlock;
    }

    public void Apply(XmlDocument inDom, XmlDocument outDom)
    {
        // Both documents pass through unchanged.
        _lockUnlock.LockItem(inDom, outDom);
    }
}
