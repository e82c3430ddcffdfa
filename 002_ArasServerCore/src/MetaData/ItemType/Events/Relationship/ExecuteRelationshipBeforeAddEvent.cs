using System.Xml;
using Aras.Mediator;
using Aras.Server.Core.Abstractions.Internal;
using Aras.Server.Core.MetaData.ItemType.Events.Default;

namespace Aras.Server.Core.MetaData.ItemType.Events.Relationship;

/// <summary>
/// Before-add request for a RelationshipType. Validation errors are written into ErrorDom rather
/// than thrown.
/// </summary>
internal sealed record ExecuteRelationshipBeforeAddEvent(XmlElement Item, XmlDocument ErrorDom) : IAction;

internal sealed class ExecuteRelationshipBeforeAddEventHandler : IActionHandler<ExecuteRelationshipBeforeAddEvent>
{
    private readonly IActionProcessor _actionProcessor;
    private readonly IErrorLookup _errorLookup;
    private readonly IGuidModule _guid;
    private readonly IAddItem _addItem;
    private readonly ICacheItemType _cacheItemType;
    private readonly ICacheProperties _cacheProperties;
    private readonly ICache _cache;

    public ExecuteRelationshipBeforeAddEventHandler(
        IActionProcessor actionProcessor,
        IErrorLookup errorLookup,
        IGuidModule guid,
        IAddItem addItem,
        ICacheItemType cacheItemType,
        ICacheProperties cacheProperties,
        ICache cache)
    {
        _actionProcessor = actionProcessor;
        _errorLookup = errorLookup;
        _guid = guid;
        _addItem = addItem;
        _cacheItemType = cacheItemType;
        _cacheProperties = cacheProperties;
        _cache = cache;
    }

    public void Invoke(ExecuteRelationshipBeforeAddEvent action)
    {
        XmlElement item = action.Item;
        XmlDocument errorDom = action.ErrorDom;
        // Default before-add runs first, before relationship_id is looked at or changed.
        _actionProcessor.Process(new ExecuteDefaultBeforeAddEvent(errorDom));

        // Three cases: relationship_id holds a nested Item, holds no value, or holds a plain id.
        // In the last case only the cache clearing below runs.
        var relationshipIdElm = (XmlElement?)item.SelectSingleNode("relationship_id/Item");
        if (relationshipIdElm != null)
        {
            //
            // Get the relationship item type's value from disk if [relationship_id] property's value contains an existing (in the DB) id of the corresponding [ItemType] item
            //
            // For existing [RelationshipType] instances corpses of [ItemType] -> [relationship_id/Item/]:
            //  [type] = [RelationshipType.name]
            //  [action] = [add]
            //  [id] = [RelationshipType.relationship_id]
            //
            // For new [RelationshipType] instances corpses of [ItemType] -> [relationship_id/Item/]:
            //  [type] = [ItemType]
            //  [action] = [add]
            //  [id] = [not set since relationship_id is not saved to the [RelationshipType] table}
            //
            string type = relationshipIdElm.GetAttribute("type");
            string itemAction = relationshipIdElm.GetAttribute("action");
            // A nested item is accepted only when its type is exactly 'ItemType', compared
            // case-sensitively, and its action is add-like. Anything else writes a fault and
            // returns early, so the source cache is not cleared.
            if (!(
                string.Equals(
                    a: type,
                    b: "ItemType",
                    comparisonType: StringComparison.Ordinal) &&
                Constants.SysAddLikeActions.IsMatch(itemAction)))
            {
                string errCorruptedMsg = _errorLookup.Lookup("BeforeRelationshipTypeAdd_RelTypeCorrupted");
                Soap.SetErrorMessage(errorDom, FaultCodes.Aras_GeneralServerFault, errCorruptedMsg, "ItemType inside relationship_id tag is corrupted");
                return;
            }
            string id = relationshipIdElm.GetAttribute("id");
            // A nested ItemType without an id gets a new one here, so it can be registered and
            // referenced before it is saved.
            if (string.IsNullOrEmpty(id))
            {
                id = _guid.NewId();
                relationshipIdElm.SetAttribute("id", id);
            }
            // Registration happens for both supplied and generated ids.
            _addItem.RegisterNewIsRelationshipItemType(id);
        }
        //
        // Handle the value in case if it is not preset.
        //
        else if (string.IsNullOrEmpty(BaseXml.GetNodeElement(item, "relationship_id")))
        {
            //
            // If for the new [RelationshipType] item the [relationship_id] property is not set then create a new [Item] with [ItemType] item type.
            // This is the way to setup a domain model between two [ItemType] items when a new [RelationshipType] is being created.
            //
            var itemTypeItemType = _cacheItemType.GetItemType(
                criteriaType: CriteriaType.Name,
                criteria: "ItemType");
            var itemTypePropertiesList = itemTypeItemType.GetProperties(_cacheProperties);
            relationshipIdElm = XmlItem.CreateNewItem(
                itemDom: errorDom,
                itemType: itemTypeItemType,
                properties: itemTypePropertiesList,
                guid: _guid);
            //
            // [NodeChanged] event handler - AmlE2MappingExportEvents::AfterNodeChanged(...) requires the [ItemType] item id registration.
            var createdItemTypeItemId = relationshipIdElm.GetAttribute("id");
            _addItem.RegisterNewIsRelationshipItemType(createdItemTypeItemId);

            // Empty the [relationship_id] property before the new item is put into it.
            XmlItem.SetItemProperty(item, "relationship_id", string.Empty);

            // Put the new [ItemType] item into the [relationship_id] property.
            System.Xml.XmlNode relationshipIdContainer = item.SelectSingleNode("relationship_id");
            // ImportNode copies the new element into the item's own document. XmlDocument throws
            // when a node owned by another document is appended.
            relationshipIdElm = (XmlElement)relationshipIdContainer.AppendChild(relationshipIdContainer.OwnerDocument.ImportNode(relationshipIdElm, true));
            // The new ItemType takes the RelationshipType's name and is marked as a relationship
            // type that uses source access.
            XmlItem.SetItemProperty(relationshipIdElm, "name", BaseXml.GetNodeElement(item, "name"));
            XmlItem.SetItemProperty(relationshipIdElm, "is_relationship", "1");
            XmlItem.SetItemProperty(relationshipIdElm, "use_src_access", "1");
            XmlItem.SetItemProperty(relationshipIdElm, "enforce_discovery", "0");
        }

        // Reached in all cases except the rejected nested item.
        string? itemId = BaseXml.GetNodeElement(item, "source_id");
        //
        // Clear the cached source [ItemType] item so that its property names stay valid when several new relationship types are added.
        _cache.ClearCachedItemById(
            id: itemId,
            itemTypeName: "ItemType");
    }

}
