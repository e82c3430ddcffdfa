/*
 * Two factory delegates that build an IAction from request and response documents; the second also
 * receives add-item and lock/unlock additional info.
 */
using System.Xml;
using Aras.Mediator;

namespace Aras.Server.Core
{
    internal delegate IAction ItemActionCreator(XmlDocument inDom, XmlDocument outDom);

    internal delegate IAction ItemActionWithAdditionalInfoCreator(
        XmlDocument inDom,
        XmlDocument outDom,
        AddItemInternal.AddItemImplementationAdditionalInfo addItemAdditionalInfo,
        LockUnlock.LockUnlockItemAdditionalInfo lockUnlockItemAdditionalInfo);
}
