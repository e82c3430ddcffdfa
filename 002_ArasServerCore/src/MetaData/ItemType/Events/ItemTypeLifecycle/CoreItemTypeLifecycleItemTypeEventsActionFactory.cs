/*
 * Wraps another ICoreItemTypeEventsActionFactory for the ItemType lifecycle. Every factory method
 * passes its arguments straight to the wrapped factory, except the two before-events. Before add
 * returns an action whose handler runs the default before-add step and then normalizes class_path.
 * Before update returns only the class_path normalization, so the wrapped factory's before-update
 * action is not created by this class.
 */
using System.Xml;
using Aras.Mediator;
using Aras.Server.Core.Abstractions.Internal;
using Aras.Server.Core.MetaData.ItemType.Events.Default;

namespace Aras.Server.Core.MetaData.ItemType.Events.ItemTypeLifecycle;

internal class CoreItemTypeLifecycleItemTypeEventsActionFactory : ICoreItemTypeEventsActionFactory
{
    /// <summary>
    /// Receives every call this class does not answer itself.
    /// </summary>
    private readonly ICoreItemTypeEventsActionFactory _defaultFactory;


    public CoreItemTypeLifecycleItemTypeEventsActionFactory(
        ICoreItemTypeEventsActionFactory defaultFactory
    )
    {
        _defaultFactory = defaultFactory;
    }


    public IAction<string> CreateAfterAddAction(
        XmlElement item,
        string itemTypeTableName)
    {
        return _defaultFactory.CreateAfterAddAction(item, itemTypeTableName);
    }


    public IAction CreateAfterUpdateAction(
        IEnumerable<string> idsToUpdate)
    {
        return _defaultFactory.CreateAfterUpdateAction(idsToUpdate);
    }


    public IAction CreateBeforeAddAction(
        XmlElement item,
        XmlDocument errorDom)
    {
        // The handler for this action runs the default before-add event with errorDom on its own,
        // so nothing is asked of the wrapped factory here.
        return new ExecuteItemTypeLifecycleBeforeAddEvent(item, errorDom);
    }


    public IAction CreateBeforeUpdateAction(
        ItemTypeInfo itemType,
        UpdateItemInstructions instructions,
        XmlElement item,
        UpdatedItemInfoFromDb itemInfoFromDb)
    {
        // itemType, instructions and itemInfoFromDb are not used; only the item's class_path
        // property is touched.
        return new SetEmptyClassPathPropertyToNull(item);
    }


    public IAction<bool> CreateOnAddAction(
        ItemTypeInfo itemType,
        XmlDocument inDom,
        XmlDocument outDom,
        OnAddEventArgs eventData)
    {
        return _defaultFactory.CreateOnAddAction(itemType, inDom, outDom, eventData);
    }


    public IAction<bool> CreateOnDeleteAction(
        ItemTypeInfo itemType,
        XmlDocument inDom,
        XmlDocument outDom,
        EventSpecificData eventSpecificData,
        OnDeleteEventArgs eventData)
    {
        return _defaultFactory.CreateOnDeleteAction(
            itemType, inDom, outDom, eventSpecificData, eventData
        );
    }


    public IAction<bool> CreateOnGetAction(
        ItemTypeInfo itemType,
        XmlDocument inDom,
        XmlDocument outDom,
        EventSpecificData eventSpecificData,
        object eventData)
    {
        return _defaultFactory.CreateOnGetAction(
            itemType, inDom, outDom, eventSpecificData, eventData
        );
    }


    public IAction<bool> CreateOnUpdateAction(
        ItemTypeInfo itemType,
        XmlDocument inDom,
        XmlDocument outDom,
        EventSpecificData eventSpecificData,
        OnUpdateEventArgs eventData)
    {
        return _defaultFactory.CreateOnUpdateAction(
            itemType, inDom, outDom, eventSpecificData, eventData
        );
    }

    public IAction<bool> CreateOnLockAction(
        ItemTypeInfo itemType,
        XmlDocument inDom,
        XmlDocument outDom,
        EventSpecificData eventSpecificData,
        OnLockEventArgs eventData)
    {
        return _defaultFactory.CreateOnLockAction(
            itemType, inDom, outDom, eventSpecificData, eventData
        );
    }

    public IAction<bool> CreateOnUnlockAction(
        ItemTypeInfo itemType,
        XmlDocument inDom,
        XmlDocument outDom,
        EventSpecificData eventSpecificData,
        OnUnlockEventArgs eventData)
    {
        return _defaultFactory.CreateOnUnlockAction(
            itemType, inDom, outDom, eventSpecificData, eventData
        );
    }
}
