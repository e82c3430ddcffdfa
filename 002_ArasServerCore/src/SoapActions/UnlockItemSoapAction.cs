/*
 * Runs the UnlockItem SOAP action by forwarding both documents to ILockUnlock.UnlockItem together
 * with null as the third argument.
 */
using Aras.Server.Core.Abstractions.Internal;
using System.Xml;

namespace Aras.Server.Core.SoapActions
{
    [SoapAction(Name)]
    internal sealed class UnlockItemSoapAction : ISoapActionHandler
    {
        private const string Name = "UnlockItem";
        private readonly ILockUnlock _lockUnlock;

        public UnlockItemSoapAction(ILockUnlock lockUnlock)
        {
            _lockUnlock = lockUnlock;
        }

        public void Apply(XmlDocument inDom, XmlDocument outDom)
        {
            // LockItemSoapAction calls the same module with the two documents alone.
            _lockUnlock.UnlockItem(inDom, outDom, null);
        }
    }
}
