/*
 * Runs the LockItem SOAP action by forwarding both documents to ILockUnlock.LockItem.
 */
using Aras.Server.Core.Abstractions.Internal;
using System.Xml;

namespace Aras.Server.Core.SoapActions
{
    [SoapAction(Name)]
    internal sealed class LockItemSoapAction : ISoapActionHandler
    {
        private const string Name = "LockItem";
        private readonly ILockUnlock _lockUnlock;

        public LockItemSoapAction(ILockUnlock lockUnlock)
        {
            _lockUnlock = lockUnlock;
        }

        public void Apply(XmlDocument inDom, XmlDocument outDom)
        {
            // UnlockItemSoapAction uses the same module but passes an extra null argument; locking
            // takes only the two documents.
            _lockUnlock.LockItem(inDom, outDom);
        }
    }
}
