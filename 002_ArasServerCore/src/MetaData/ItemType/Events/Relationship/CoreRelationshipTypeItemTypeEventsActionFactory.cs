/*
 * Supplies the mediator actions for RelationshipType items by wrapping another
 * ICoreItemTypeEventsActionFactory. Only before-add and after-add get RelationshipType-specific
 * records; before-update and every On* event are forwarded with all their arguments to the wrapped
 * factory. The before-add handler prepares or creates the relationship ItemType inside
 * relationship_id. The after-add handler then syncs the source_id property and adds a hidden
 * source_type property when needed.
 */
using System.Xml;
using Aras.Mediator;

namespace Aras.Server.Core.MetaData.ItemType.Events.Relationship;

internal class CoreRelationshipTypeItemTypeEventsActionFactory: ICoreItemTypeEventsActionFactory
{
    /// <summary>
    /// Receives every event this factory does not build itself.
    /// </summary>
    private readonly ICoreItemTypeEventsActionFactory _defaultFactory;

    public CoreRelationshipTypeItemTypeEventsActionFactory(ICoreItemTypeEventsActionFactory defaultFactory)
    {
        _defaultFactory = defaultFactory;
    }

    /// <summary>
    /// Its handler reads the stored RelationshipType row by the item id, so this runs after the row
    /// exists.
    /// </summary>
    public IAction<string> CreateAfterAddAction(XmlElement item, string itemTypeTableName)
        => new ExecuteRelationshipAfterAddEvent(item, itemTypeTableName);

    public IAction CreateAfterUpdateAction(IEnumerable<string> idsToUpdate)
        => _defaultFactory.CreateAfterUpdateAction(idsToUpdate);

    /// <summary>
    /// Its handler first runs the default before-add action with the same error document, then
    /// works on relationship_id.
    /// </summary>
    public IAction CreateBeforeAddAction(XmlElement item, XmlDocument errorDom)
        => new ExecuteRelationshipBeforeAddEvent(item, errorDom);

    /// <summary>
    /// Unlike the Property factory, before-update keeps the default behavior and passes the
    /// instructions and database info through.
    /// </summary>
    public IAction CreateBeforeUpdateAction(
        ItemTypeInfo itemType,
        UpdateItemInstructions instructions,
        XmlElement item,
        UpdatedItemInfoFromDb itemInfoFromDb)
        => _defaultFactory.CreateBeforeUpdateAction(itemType, instructions, item, itemInfoFromDb);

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
