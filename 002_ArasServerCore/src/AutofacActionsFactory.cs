/*
 * Turns an action name from a request into a runnable IAction by resolving, from the injected
 * lifetime scope, the creator delegate keyed by name and kind and invoking it with the request
 * documents. For plain item, relationship and SOAP actions a handler class keyed the same way is
 * the fallback when no creator exists, and it is wrapped so it runs as an IAction. Every method
 * returns null when nothing is keyed for the name.
 */
using System.Xml;
using Aras.Mediator;
using Aras.Server.Core.SoapActions;
using Autofac;
using static Aras.Server.Core.AddItemInternal;
using static Aras.Server.Core.LockUnlock;

namespace Aras.Server.Core;

internal class AutofacActionsFactory : IActionsFactory
{
    private readonly ILifetimeScope _lifetimeScope;

    public AutofacActionsFactory(ILifetimeScope lifetimeScope)
    {
        _lifetimeScope = lifetimeScope;
    }

    public IAction? CreateItemAction(string actionString, XmlDocument inDom, XmlDocument outDom)
    {
        var key = new ActionKey(actionString, "Item");
        // The bool result is discarded because action is left null on failure, and the checks
        // below test that instead.
        _ = _lifetimeScope.TryResolveKeyed<ItemActionCreator>(key, out var action);
        // A creator wins when both exist; the handler is looked up only when no creator is keyed.
        if (action is null && _lifetimeScope.TryResolveKeyed<IActionHandler>(key, out var handler))
        {
            // An item action written as an IActionHandler class goes through the processor too.
            return new ApplyActionHandler(handler, inDom, outDom);
        }
        // Null when neither a creator nor a handler is keyed for this name.
        return action?.Invoke(inDom, outDom);
    }

    public IAction? CreateItemActionWithAdditionalInfo(string actionString, XmlDocument inDom, XmlDocument outDom, AddItemImplementationAdditionalInfo addItemAdditionalInfo, LockUnlockItemAdditionalInfo lockUnlockItemAdditionalInfo)
    {
        // Only creators of the additional-info shape are found here, and there is no handler
        // fallback, so a name registered only as a handler class gives null.
        var key = new ActionKey(actionString, "Item");
        _ = _lifetimeScope.TryResolveKeyed<ItemActionWithAdditionalInfoCreator>(key, out var action);
        return action?.Invoke(inDom, outDom, addItemAdditionalInfo, lockUnlockItemAdditionalInfo);
    }

    public IAction? CreateItemRelashionshipAction(string relActionString, XmlDocument relDom, XmlDocument outDom, ItemTypeInfo sourceItInfo, ItemTypeInfo relItInfo, ApplyItemRelationshipsInstructions applyItemRelsInstructions)
    {
        // Relationship actions use their own kind string, so an item action with the same name
        // never matches here.
        var key = new ActionKey(relActionString, "Relationship");
        _ = _lifetimeScope.TryResolveKeyed<ItemRelationshipActionCreator>(key, out var action);
        if (action is null && _lifetimeScope.TryResolveKeyed<ApplyItem.IItemRelationshipActionHandler>(key, out var handler))
        {
            // The handler is wrapped together with the source and related item type info and the
            // instructions, the same arguments a creator would receive.
            return new ApplyItem.ApplyRelationshipActionHandler(handler, relDom, outDom, sourceItInfo, relItInfo, applyItemRelsInstructions);
        }
        return action?.Invoke(relDom, outDom, sourceItInfo, relItInfo, applyItemRelsInstructions);
    }

    public IAction? CreateSoapAction(string soapActionName, XmlDocument inDom, XmlDocument outDom)
    {
        var key = new ActionKey(soapActionName, "Soap");
        _ = _lifetimeScope.TryResolveKeyed<SoapActionCreator>(key, out var action);
        if (action is null && _lifetimeScope.TryResolveKeyed<IActionHandler>(key, out var handler))
        {
            // A SOAP action written as an IActionHandler class goes through the processor too.
            return new ApplyActionHandler(handler, inDom, outDom);
        }
        return action?.Invoke(inDom, outDom);
    }
}
