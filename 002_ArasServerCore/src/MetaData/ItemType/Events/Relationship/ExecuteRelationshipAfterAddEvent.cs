/*
 * After a RelationshipType is added, reads its stored source and relationship item type ids,
 * validates them, and points the relationship item type's source_id property at the source item
 * type. When the RelationshipType has no source, it looks up a source_type property on the
 * relationship item type through a get request, and adds a hidden item-typed one if the get
 * reports a fault. The cached Property entry for the RelationshipType id is cleared in a finally
 * block, so it is dropped even when adding source_type throws.
 */
using System.Xml;
using Aras.Mediator;
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Core.MetaData.ItemType.Events.Relationship;

internal sealed record ExecuteRelationshipAfterAddEvent(XmlElement Item, string ItemTypeTableName) : IAction<string>;

internal sealed class ExecuteRelationshipAfterAddEventHandler : IActionHandler<ExecuteRelationshipAfterAddEvent, string>
{
    private readonly IDatabase _db;
    private readonly IErrorLookup _errorLookup;
    private readonly IPropertyValidator _propertyValidator;
    private readonly IGetItem _getItem;
    private readonly ICacheItemType _cacheItemType;
    private readonly IAddItem _addItem;
    private readonly ICache _cache;

    public ExecuteRelationshipAfterAddEventHandler(
        IDatabase db,
        IErrorLookup errorLookup,
        IPropertyValidator propertyValidator,
        IGetItem getItem,
        ICacheItemType cacheItemType,
        IAddItem addItem,
        ICache cache)
    {
        _db = db;
        _errorLookup = errorLookup;
        _propertyValidator = propertyValidator;
        _getItem = getItem;
        _cacheItemType = cacheItemType;
        _addItem = addItem;
        _cache = cache;
    }

    public string Invoke(ExecuteRelationshipAfterAddEvent action)
    {
        var item = action.Item;
        var itemTypeTableName = action.ItemTypeTableName;

        InnovatorDatabase innovatorDb = _db.InnDatabase;

        // The id of the RelationshipType item just added; every query below is keyed on it.
        string itemTypeID = XmlItem.GetNotEmptyId(item, _errorLookup);

        // Only the table name is concatenated; the id is bound through @id.
        string sql = "SELECT source_id,relationship_id FROM " + innovatorDb.GetTableName("RELATIONSHIPTYPE") + " WHERE id=@id ";

        InnovatorDBCommandParameterCollection setColumns = new InnovatorDBCommandParameterCollection();
        setColumns.Add("@id", InnovatorDataType.string_, itemTypeID);
        IInnovatorDataSet dsChanged = innovatorDb.ExecuteSelectCommand(sql, setColumns);

        string relationshipItemTypeSourceId = dsChanged.GetValue<string>("source_id");
        // A missing relationship_id becomes an empty string, while a missing source_id stays null
        // and is passed on as such.
        string relationshipItemTypeRelationshipId = dsChanged.GetValue<string>("relationship_id") ?? string.Empty;
        _propertyValidator.CheckThatItemPropertyIsNotOfTypeInBasketTask(relationshipItemTypeSourceId, relationshipItemTypeRelationshipId);

        //
        // Synchronize the relationship type's source ('source_id' property) with the /Item/relationship_id/Item/@id. 
        //
        setColumns = new InnovatorDBCommandParameterCollection();
        // Touches only the row named source_id on the relationship item type, so other properties
        // keep their data_source.
        sql = " UPDATE " + innovatorDb.GetTableName("PROPERTY") + " SET data_source=@rel_source_id WHERE name=@name AND source_id=@relationship_id";
        setColumns.Add("@id", InnovatorDataType.string_, itemTypeID);
        setColumns.Add("@name", InnovatorDataType.string_, "source_id");
        setColumns.Add("@rel_source_id", InnovatorDataType.string_, relationshipItemTypeSourceId);
        setColumns.Add("@relationship_id", InnovatorDataType.string_, relationshipItemTypeRelationshipId);

        innovatorDb.ExecuteSQL(sql, setColumns);

        try
        {
            // An empty or null source means the relationship has no source item type, and only
            // then is source_type checked and added.
            if (string.IsNullOrEmpty(relationshipItemTypeSourceId))
            {
                // Add the 'source_type' property to the relationship item type if it cannot be found
                string escapedRelationshipId = System.Security.SecurityElement.Escape(relationshipItemTypeRelationshipId);
                string getItemBody = "<Item type='Property' action='get' select='name' >" +
                                        "  <source_id>"+ escapedRelationshipId +"</source_id>" +
                                        "  <name>source_type</name>"+
                                        "</Item>";
                var getItemData = BaseXml.CreateNewXMLDocument();
                var getItemResult = BaseXml.CreateNewXMLDocument();
                getItemData.LoadXml(getItemBody);
                _getItem.GetItem(getItemData, getItemResult);
                // Any fault from the get, not only a specific code, is taken as the property being
                // absent.
                if (Soap.HasAnyFault(getItemResult))
                {
                    // The new property references the ItemType item type through data_source, so
                    // its values point to item type items.
                    var itemTypeItemType = _cacheItemType.GetItemType(CriteriaType.Name, "ItemType");
                    string addItemBody = "<Item type='Property' action='add' doGetItem='0'>" +
                                            "<is_hidden>1</is_hidden>" +
                                            "<is_hidden2>1</is_hidden2>" +
                                            "<name>source_type</name>" +
                                            "<data_type>item</data_type>" +
                                            "<data_source>" + itemTypeItemType.Id + "</data_source>" +
                                            "<source_id>" + escapedRelationshipId + "</source_id>" +
                                            "</Item>";
                    var addItemData = BaseXml.CreateNewXMLDocument();
                    var addItemResult = BaseXml.CreateNewXMLDocument();
                    addItemData.LoadXml(addItemBody);
                    _addItem.AddItem(addItemData, addItemResult);
                    // Only a non-zero fault aborts; the exception carries the add result document
                    // and still passes through the finally block.
                    if (Soap.HasNonZeroFault(addItemResult))
                    {
                        throw new InnovatorServerException(addItemResult);
                    }
                }
            }
        }
        finally
        {
            //
            // Clear the cached 'Property' item because modification of "source_type" of any ItemType item requires cache clearing.
            //
            _cache.ClearCachedItemById(
                id: itemTypeID,
                itemTypeName: "Property");
        }

        // Returned unchanged for the caller's after-add flow.
        return itemTypeTableName;
    }
}
