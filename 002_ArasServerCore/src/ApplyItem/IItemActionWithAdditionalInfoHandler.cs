/*
 * Declares a handler contract that applies an item action from one XML document into another,
 * given add-item and lock/unlock extra data.
 */
using System.Xml;

namespace Aras.Server.Core.ApplyItem
{
    internal interface IItemActionWithAdditionalInfoHandler
    {
        void Apply(XmlDocument inDom, XmlDocument outDom, AddItemInternal.AddItemImplementationAdditionalInfo addItemAdditionalInfo, LockUnlock.LockUnlockItemAdditionalInfo lockUnlockItemAdditionalInfo);
    }
}
