/*
 * Supplies the mediator actions run around adding and updating Property items, built as a wrapper
 * around another ICoreItemTypeEventsActionFactory. Before-add, after-add and before-update produce
 * Property-specific action records, while the other seven creators pass their arguments straight
 * to the wrapped factory and return its action unchanged. Callers hand each returned action to an
 * action processor, which resolves the matching handler, so this class only chooses which action
 * type represents each event.
 */
using System.Xml;
using Aras.Mediator;

namespace Aras.Server.Core.MetaData.ItemType.Events.Property;

internal class CorePropertyItemTypeEventsActionFactory: ICoreItemTypeEventsActionFactory
{
    /// <summary>
    /// Fallback factory that receives every event this class does not build itself.
    /// </summary>
    private readonly ICoreItemTypeEventsActionFactory _defaultFactory;

    public CorePropertyItemTypeEventsActionFactory(ICoreItemTypeEventsActionFactory defaultFactory)
    {
        _defaultFactory = defaultFactory;
    }

    /// <summary>
    /// The record carries the table name so its handler can return it unchanged after validating
    /// item-typed properties.
    /// </summary>
    public IAction<string> CreateAfterAddAction(XmlElement item, string itemTypeTableName)
        => new ExecutePropertyAfterAddEvent(item, itemTypeTableName);

    /// <summary>
    /// After-update and all On* events are delegated unchanged to the wrapped factory.
    /// </summary>
    public IAction CreateAfterUpdateAction(IEnumerable<string> idsToUpdate)
        => _defaultFactory.CreateAfterUpdateAction(idsToUpdate);

    public IAction CreateBeforeAddAction(XmlElement item, XmlDocument errorDom)
        => new ExecutePropertyBeforeAddEvent(item, errorDom);

    /// <summary>
    /// Only the item type and the item reach the Property action; the update instructions and the
    /// row read from the database are dropped.
    /// </summary>
    public IAction CreateBeforeUpdateAction(
        ItemTypeInfo itemType,
        UpdateItemInstructions instructions,
        XmlElement item,
        UpdatedItemInfoFromDb itemInfoFromDb)
        => new ExecutePropertyInfoBeforeUpdateEvent(itemType, item);

    public IAction<bool> CreateOnAddAction(
        ItemTypeInfo itemType,
        XmlDocument inDom,
        XmlDocument outDom,
        OnAddEventArgs eventData)
        => _defaultFactory.CreateOnAddAction(itemType, inDom, outDom, eventData);

    public IAction<bool> CreateOnDeleteAction(
        ItemTypeInfo itemType,
        XmlDocument inDom,
        XmlDocument outDom,
        Abstractions.Internal.EventSpecificData eventSpecificData,
        OnDeleteEventArgs eventData)
        => _defaultFactory.CreateOnDeleteAction(itemType, inDom, outDom, eventSpecificData, eventData);

    public IAction<bool> CreateOnGetAction(
        ItemTypeInfo itemType,
        XmlDocument inDom,
        XmlDocument outDom,
        Abstractions.Internal.EventSpecificData eventSpecificData,
        object eventData)
        => _defaultFactory.CreateOnGetAction(itemType, inDom, outDom, eventSpecificData, eventData);

    public IAction<bool> CreateOnUpdateAction(
        ItemTypeInfo itemType,
        XmlDocument inDom,
        XmlDocument outDom,
        Abstractions.Internal.EventSpecificData eventSpecificData,
        OnUpdateEventArgs eventData)
        => _defaultFactory.CreateOnUpdateAction(itemType, inDom, outDom, eventSpecificData, eventData);

    public IAction<bool> CreateOnLockAction(
        ItemTypeInfo itemType,
        XmlDocument inDom,
        XmlDocument outDom,
        Abstractions.Internal.EventSpecificData eventSpecificData,
        OnLockEventArgs eventData)
        => _defaultFactory.CreateOnLockAction(itemType, inDom, outDom, eventSpecificData, eventData);

    public IAction<bool> CreateOnUnlockAction(
        ItemTypeInfo itemType,
        XmlDocument inDom,
        XmlDocument outDom,
        Abstractions.Internal.EventSpecificData eventSpecificData,
        OnUnlockEventArgs eventData)
        => _defaultFactory.CreateOnUnlockAction(itemType, inDom, outDom, eventSpecificData, eventData);
}
