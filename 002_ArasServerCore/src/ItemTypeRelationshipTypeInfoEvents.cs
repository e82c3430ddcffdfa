using System;
using System.Xml;
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Core;

/// <summary>
/// A set of predefined methods to handle [RelationshipType][{ref_rel_type}] events.
/// It extends the common handler for item types.
/// </summary>
internal class ItemTypeRelationshipTypeInfoEvents : ItemTypeInfoEvents
{
    internal ItemTypeRelationshipTypeInfoEvents(ItemTypeInfo itemTypeInfoModel)
        : base(itemTypeInfoModel)
    {
    }

    internal override void BeforeAdd(XmlElement item, XmlDocument errorDom, IErrorLookup errorLookup,
        IPropertyValidator propertyValidator, IAddItem addItem, ITransaction transaction,
        ICacheItemType cacheItemType, ICacheProperties cacheProperties, ICache cache, IGuidModule guid)
    {
        base.BeforeAdd(item, errorDom, errorLookup, propertyValidator, addItem, transaction, cacheItemType,
            cacheProperties, cache, guid);
        // A nested ItemType under relationship_id is accepted only as an add-like action; anything
        // else fails the whole add.
        var relationshipNode = (XmlElement)item.SelectSingleNode("relationship_id/Item");

        if (null != relationshipNode)
        {
            string type = relationshipNode.GetAttribute("type");
            string action = relationshipNode.GetAttribute("action");
            //Do not allow to send an ‘add’ action with a RelationshipType
            //item within the relationship_id attribute
            if (!(string.Equals(type, "ItemType", StringComparison.Ordinal)) ||
                !Constants.SysAddLikeActions.IsMatch(action))
            {
                string message = errorLookup.Lookup("BeforeRelationshipTypeAdd_RelTypeCorrupted");

                Soap.SetErrorMessage(errorDom, FaultCodes.Aras_GeneralServerFault, message,
                    "ItemType inside relationship_id tag is corrupted");
                return;
            }

            // A client-supplied id is kept so its references stay valid; only an empty one gets a
            // fresh id.
            string relationshipId = relationshipNode.GetAttribute("id");

            //if id is empty generate ItemType id, otherwise keep id supplied by client.
            if (string.IsNullOrEmpty(relationshipId))
            {
                relationshipId = guid.NewId();
                relationshipNode.SetAttribute("id", relationshipId);
            }

            //after relationship_type will be added, we should register our new relationshipType item 
            //as new for further saving in _IsReltionshipNewItems table correctly with proper isnew value.
            addItem.RegisterNewIsRelationshipItemType(relationshipId);
        }
        else
        {
            //check is it OK to not create reltionship type item automatically.
            if (string.IsNullOrEmpty(BaseXml.GetNodeElement(item, "relationship_id")))
            {
                var itemTypeOfItemType =
                    cacheItemType.GetItemType(CriteriaType.Name, "ItemType");

                var propList = itemTypeOfItemType.GetProperties(cacheProperties);

                //build our new item definition.
                relationshipNode = XmlItem.CreateNewItem(errorDom, itemTypeOfItemType, propList, guid);

                // register our new item
                // as new for further saving in _IsReltionshipNewItems table correctly with proper IsNew value.
                string relationshipTypeItemId = relationshipNode.GetAttribute("id");
                addItem.RegisterNewIsRelationshipItemType(relationshipTypeItemId);

                // Be sure the RelationshipType Node value is empty.
                XmlItem.SetItemProperty(item, "relationship_id", string.Empty);

                // Now add our new node to the RelationshipType item for inserting
                // the relationship item type.
                var placeholder = item.SelectSingleNode("relationship_id");
                // ImportNode is needed because the new item belongs to errorDom, not to the
                // request document.
                relationshipNode =
                    (XmlElement)placeholder.AppendChild(placeholder.OwnerDocument.ImportNode(relationshipNode, true));

                XmlItem.SetItemProperty(relationshipNode, "name", BaseXml.GetNodeElement(item, "name"));
                // The generated type copies the relationship name and is marked as a relationship
                // using source access.
                XmlItem.SetItemProperty(relationshipNode, "is_relationship", "1");
                XmlItem.SetItemProperty(relationshipNode, "use_src_access", "1");
                XmlItem.SetItemProperty(relationshipNode, "enforce_discovery", "0");
            }
        }

        string sourceId = BaseXml.GetNodeElement(item, "source_id");

        // The source ItemType is dropped from cache so its relationship list is reloaded, even
        // when validation above failed.
        cache.ClearCachedItemById("ItemType", sourceId);
    }

    internal override void AfterAdd(XmlElement item, ref string itemTypeTableName, ICache cache,
        ICacheItemType cacheItemType, ICacheList cacheList, IDatabase db,
        IAddItem addItem, IGetItem getItem, IErrorLookup errorLookup, IPermissions permissions,
        IPropertyValidator propertyValidator)
    {
        //NOTE: Id for this item will have been assigned in the BeforeAdd.
        InnovatorDatabase innDB = db.InnDatabase;
        // The row is read back from the database because the RelationshipType was inserted earlier
        // in this add.
        string id = XmlItem.GetNotEmptyId(item, errorLookup);
        var selectById = $"SELECT source_id,relationship_id FROM {innDB.GetTableName("RELATIONSHIPTYPE")} WHERE id=@id ";
        var parameters = new InnovatorDBCommandParameterCollection();
        parameters.Add("@id", InnovatorDataType.item_, id);
        IInnovatorDataSet relatedItemTypeInfo = innDB.ExecuteSelectCommand(selectById, parameters);

        string sourceId = relatedItemTypeInfo.GetValue<string>("source_id");
        // A missing relationship_id becomes empty, which makes the UPDATE below match no rows.
        string relationshipId = relatedItemTypeInfo.GetValue<string>("relationship_id") ?? string.Empty;

        propertyValidator.CheckThatItemPropertyIsNotOfTypeInBasketTask(sourceId, relationshipId);

        parameters = new InnovatorDBCommandParameterCollection();
        // The related type's source_id property is pointed at this relationship's source type so
        // it refers to the right parent.
        selectById = "" +
                      " UPDATE " + innDB.GetTableName("PROPERTY") +
                      " SET data_source=@rel_source_id" +
                      " WHERE name=@name AND source_id=@relationship_id";

        // @id is added though the UPDATE text does not use it.
        parameters.Add("@id", InnovatorDataType.item_, id);
        parameters.Add("@name", InnovatorDataType.string_, "source_id");
        parameters.Add("@rel_source_id", InnovatorDataType.item_, sourceId);
        parameters.Add("@relationship_id", InnovatorDataType.item_, relationshipId);

        innDB.ExecuteSQL(selectById, parameters);

        try
        {
            // If sourceId is empty, this is a reverse reltypedef.  We need to add the source_type
            // property to the relationship type def to keep the client happy.
            if (string.IsNullOrEmpty(sourceId))
            {
                var query = "<Item type='Property' action='get' select='name' > " +
                            " <source_id>" + relationshipId + "</source_id> " +
                            " <name>source_type</name>" +
                            "</Item>";

                var inputDom = BaseXml.CreateNewXMLDocument();
                var outputDom = BaseXml.CreateNewXMLDocument();
                inputDom.LoadXml(query);
                getItem.GetItem(inputDom, outputDom);
                //If the source_type property is not found, add it.
                if (Soap.HasAnyFault(outputDom))
                {
                    var itemTypeOfItemType =
                        cacheItemType.GetItemType(CriteriaType.Name, "ItemType");

                    var itemTypeId = itemTypeOfItemType.Id;
                    var sourceTypePropertyDom =
                        "<Item type='Property' action='add' doGetItem='0'>" +
                        "<is_hidden>1</is_hidden>" +
                        "<is_hidden2>1</is_hidden2>" +
                        "<name>source_type</name>" +
                        "<data_type>item</data_type>" +
                        "<data_source>" + itemTypeId + "</data_source>" +
                        "<source_id>" + relationshipId + "</source_id>" +
                        "</Item>";
                    inputDom = BaseXml.CreateNewXMLDocument();
                    inputDom.LoadXml(sourceTypePropertyDom);
                    outputDom = BaseXml.CreateNewXMLDocument();
                    addItem.AddItem(inputDom, outputDom);
                    // Only a non-zero fault aborts; the exception still passes through the
                    // finally, so the cache clear always runs.
                    if (Soap.HasNonZeroFault(outputDom))
                    {
                        throw new InnovatorServerException(outputDom);
                    }
                }
            }
        }
        finally
        {
            // Clears the cached Properties and the ItemType of the related ItemType whether the
            // source_type step succeeded or threw.
            cache.ClearCachedItemById("Property", relationshipId);
            cache.ClearCachedItemById("ItemType", relationshipId);
        }
    }
}
