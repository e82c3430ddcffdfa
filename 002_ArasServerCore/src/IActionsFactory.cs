/*
 * Each method maps an action name and the request and response XML documents to an action; the add
 * and lock/unlock details come from types nested in AddItemInternal and LockUnlock, brought in by
 * the static usings.
 */
using Aras.Mediator;
using System.Xml;
using static Aras.Server.Core.AddItemInternal;
using static Aras.Server.Core.LockUnlock;

namespace Aras.Server.Core
{
    /// <summary>
    /// Creates the item, relationship and SOAP actions registered under a name.
    /// </summary>
    internal interface IActionsFactory
    {
        /// <summary>
        /// Every return is nullable, so callers check for null before running the action.
        /// </summary>
        IAction? CreateItemAction(string actionString, XmlDocument inDom, XmlDocument outDom);
        IAction? CreateItemActionWithAdditionalInfo(string actionString, XmlDocument inDom, XmlDocument outDom, AddItemImplementationAdditionalInfo addItemAdditionalInfo, LockUnlockItemAdditionalInfo lockUnlockItemAdditionalInfo);
        IAction? CreateItemRelashionshipAction(string relActionString, XmlDocument relDom, XmlDocument outDom, ItemTypeInfo sourceItInfo, ItemTypeInfo relItInfo, ApplyItemRelationshipsInstructions applyItemRelsInstructions);
        IAction? CreateSoapAction(string soapActionName, XmlDocument inDom, XmlDocument outDom);
    }
}
