/*
 * Offers older item operations (unlock, lock, lock check and purge) by forwarding to an injected
 * lock/unlock service and delete service. Every public member is marked obsolete, and purge is
 * marked so that compiled calls to it fail to build.
 */
namespace Aras.Server.Core
{
    using System;
    using System.Xml;
    using Aras.Server.Core.Abstractions;
    using Aras.Server.Core.Abstractions.Internal;

    public class ItemMethods : CCProxy
    {
        private readonly Abstractions.Internal.ILockUnlock _lockUnlock;
        private readonly Abstractions.Internal.IDelete _deleteItem;

        internal ItemMethods(Abstractions.Internal.ILockUnlock lockUnlock, Abstractions.Internal.IDelete @delete)
        {
            _deleteItem = @delete;
            _lockUnlock = lockUnlock;
        }

        /// <summary>
        /// Unlocks element
        /// </summary>
        /// <param name="itemDom">in</param>
        /// <param name="responseDom">out</param>
        [Obsolete("Obsolete since 11.0 SP11. Use CallContext.LockUnlock.UnlockItem(XmlDocument, XmlDocument) instead.", false)]
        public void UnlockItem(XmlDocument itemDom, XmlDocument responseDom)
        {
            // The third argument is always null here; the two-document form is all this overload
            // exposes.
            _lockUnlock.UnlockItem(itemDom, responseDom, null);
        }

        [Obsolete("Obsolete starting from 9.3 SP5. Use CCO.DeleteItem.PurgeItem instead.", true)]
        public void PurgeItem(XmlDocument inDom, XmlDocument outDom)
        {
            // A fresh, default DeleteItemInstructions is built for each call, so no purge options
            // can be given through this method.
            _deleteItem.PurgeItem(inDom, outDom, new DeleteItemInstructions());
        }

        /// <summary>
        /// Obsolete since 9.3 SP6. Do not use in core.
        /// </summary>
        [Obsolete("Obsolete since 9.3 SP6. Do not use in core.")]
        public void LockItem(XmlDocument itemDom, XmlDocument responseDom)
        {
            _lockUnlock.LockItem(itemDom, responseDom);
        }

        /// <summary>
        /// Obsolete since 9.3 SP6. Do not use in core.
        /// </summary>
        [Obsolete("Obsolete since 9.3 SP6. Do not use in core.")]
        public bool isLocked(ref string itemTypeId, ref string itemId, ref XmlDocument outDom)
        {
            // The ref parameters are never reassigned here; only their current values reach the
            // lock service.
            return _lockUnlock.IsLocked(itemTypeId, itemId, outDom);
        }
    }
}
