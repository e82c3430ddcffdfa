/*
 * Wraps the AML queries that graph navigation issues through one Innovator instance. It fetches
 * items by id list or by running a query definition, and reads an item type's relationship types
 * and item-typed properties. It also lists the graph view definitions that apply to an item type
 * and finds the view card to show for one. Each public method builds a get request, applies it and
 * reshapes the result. The only shared state is the Innovator passed to the constructor. View card
 * lookup chains four queries, from the most specific assignment to a system-wide default.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Aras.IOM;
using Aras.QueryBuilder;

namespace Aras.Server.Core.GraphNavigation;

/// <summary>
/// Represents Graph Navigator related data access layer
/// </summary>
internal class DataAccessLayer : IDataAccessLayer
{
    /// <summary>
    /// Every query in this class is built and applied through this instance, and it is never
    /// replaced after construction.
    /// </summary>
    private readonly Innovator _innovator;

    /// <summary>
    /// Initializes new instance of <see cref="DataAccessLayer" />.
    /// </summary>
    /// <param name="innovator">IOM Innovator instance.</param>
    public DataAccessLayer(Innovator innovator)
    {
        _innovator = innovator;
    }

    #region IDataAccessLayer implementation

    /// <inheritdoc />
    public IReadOnlyCollection<Item> GetItems(
        string itemType,
        string idList,
        IEnumerable<string> properties,
        IEnumerable<string> relationships)
    {
        // A missing or empty select list falls back to just "id", so the request never carries an
        // empty select attribute.
        if (properties is null || !properties.Any())
        {
            properties = new[] { "id" };
        }

        // Null relationships are treated as none, so the loop below adds nothing.
        if (relationships is null)
        {
            relationships = Array.Empty<string>();
        }

        var itemToGet = _innovator.newItem(itemType, "get");
        // The whole id list string is passed through as the idlist attribute, so the server, not
        // this method, splits it.
        itemToGet.setAttribute("idlist", idList);
        itemToGet.setAttribute("select", string.Join(",", properties));

        // Each relationship type name becomes a nested get that selects only id, so the returned
        // items carry those relationships without their other properties.
        foreach (var relationship in relationships)
        {
            var relationshipItemToGet = _innovator.newItem(relationship, "get");
            relationshipItemToGet.setAttribute("select", "id");
            itemToGet.addRelationship(relationshipItemToGet);
        }

        var result = itemToGet.apply();

        // Errors carrying code "0" are not thrown; they fall through to the count handling below.
        if (result.isError() && result.getErrorCode() != "0")
        {
            throw new InnovatorServerException(result.getErrorString());
        }

        var itemsCount = result.getItemCount();
        // getItemCount can report a negative value, which would make the List capacity argument
        // throw; clamping to zero yields an empty list instead.
        if (itemsCount < 0)
        {
            itemsCount = 0;
        }

        var resultItemList = new List<Item>(itemsCount);

        for (var i = 0; i < itemsCount; i++)
        {
            resultItemList.Add(result.getItemByIndex(i));
        }

        return resultItemList;
    }

    /// <inheritdoc />
    public IReadOnlyCollection<Item> GetItems(Item queryDefinitionItem)
    {
        // The caller's item is changed in place: its action is overwritten before it is applied,
        // so any action it held is lost.
        queryDefinitionItem.setAction("qry_ExecuteQueryDefinition");

        var result = queryDefinitionItem.apply();

        // Same error and empty-count handling as the id-list overload.
        if (result.isError() && result.getErrorCode() != "0")
        {
            throw new InnovatorServerException(result.getErrorString());
        }

        var itemsCount = result.getItemCount();
        if (itemsCount < 0)
        {
            itemsCount = 0;
        }

        var resultItemList = new List<Item>(itemsCount);

        for (var i = 0; i < itemsCount; i++)
        {
            resultItemList.Add(result.getItemByIndex(i));
        }

        return resultItemList;
    }

    /// <inheritdoc />
    public IReadOnlyCollection<string> GetItemTypeRelationships(string itemType)
    {
        // One request: the ItemType found by name, with its RelationshipType relationships
        // selecting related_id.
        var itemTypeToGet = _innovator.newItem("ItemType", "get");
        itemTypeToGet.setAttribute("select", "id");
        itemTypeToGet.setProperty("name", itemType);

        var relationshipTypeItemToGet = _innovator.newItem("RelationshipType", "get");
        relationshipTypeItemToGet.setAttribute("select", "related_id");
        itemTypeToGet.addRelationship(relationshipTypeItemToGet);

        // Only the RelationshipType children of the applied result are read; the ItemType itself
        // is discarded.
        var result = itemTypeToGet.apply().getRelationships("RelationshipType");
        var relationshipTypes = new List<string>();
        var count = result.getItemCount();

        for (var i = 0; i < count; i++)
        {
            // Each name comes from the keyed_name attribute on the relationship's id property;
            // rows where it is missing or empty are skipped rather than added as blanks.
            var relOff = result.getItemByIndex(i).getPropertyAttribute("id", "keyed_name");
            if (!string.IsNullOrEmpty(relOff))
            {
                relationshipTypes.Add(relOff);
            }
        }

        return relationshipTypes;
    }

    /// <inheritdoc />
    public Dictionary<string, string> GetItemTypeProperties(string itemType)
    {
        var itemTypeToGet = _innovator.newItem("ItemType", "get");
        itemTypeToGet.setAttribute("select", "id");
        itemTypeToGet.setProperty("name", itemType);

        var propertyItemToGet = _innovator.newItem("Property", "get");
        propertyItemToGet.setAttribute("select", "name,data_source");
        // Only properties whose data_type is item are requested, so the map holds just the
        // properties that point at another item type.
        propertyItemToGet.setProperty("data_type", "item");
        itemTypeToGet.addRelationship(propertyItemToGet);

        var result = itemTypeToGet.apply().getRelationships("Property");
        var itemProperties = new Dictionary<string, string>();
        var count = result.getItemCount();

        for (var i = 0; i < count; i++)
        {
            var relOff = result.getItemByIndex(i);
            var fromVal = relOff.getProperty("name");
            var toVal = relOff.getPropertyAttribute("data_source", "keyed_name");
            // Keys are property names and values are the keyed_name of the data source; the
            // indexer overwrites, so a repeated name keeps the last value.
            itemProperties[fromVal] = toVal;
        }

        return itemProperties;
    }

    /// <inheritdoc />
    public Item GetValidGraphViewDefinitions(string itemTypeId)
    {
        // Builds one request for definitions that either list itemTypeId through
        // gn_GraphViewItemType or have no gn_GraphViewItemType rows at all. Each definition has
        // its query definition expanded down to query items and references, so the root can be
        // checked below.
        var gvd = _innovator.newItem("gn_GraphViewDefinition", "get");
        gvd.setAttribute("select", "id,name,auto_expand_levels,description,query_definition_id");
        var or = gvd.newOR();
        var gvit = _innovator.newItem("gn_GraphViewItemType", "get");
        gvit.setAttribute("select", "related_id(id)");
        gvit.setProperty("related_id", itemTypeId);
        or.setPropertyItem("Relationships", gvit);

        // The NOT nested in the OR matches definitions having no gn_GraphViewItemType with a
        // non-null id, that is, none linked to any item type.
        var not = or.newNOT();
        var gvit1 = _innovator.newItem("gn_GraphViewItemType", "get");
        gvit1.setAttribute("select", "id");
        gvit1.setPropertyCondition("id", "is not null");
        not.setPropertyItem("Relationships", gvit1);
        var qi = _innovator.newItem("qry_QueryItem", "get");
        qi.setAttribute("select", "ref_id,item_type,alias");
        var qr = _innovator.newItem("qry_QueryReference", "get");
        qr.setAttribute("select", "ref_id,parent_ref_id,child_ref_id,filter_xml");
        var qd = _innovator.newItem("qry_QueryDefinition", "get");
        qd.setAttribute("select", "name");
        qd.addRelationship(qi);
        qd.addRelationship(qr);
        gvd.setPropertyItem("query_definition_id", qd);

        gvd = gvd.apply();

        // check GVD root query item type for correspondence with itemTypeId parameter value
        for (var i = 0; i < gvd.getItemCount(); i++)
        {
            var gvdItem = gvd.getItemByIndex(i);
            qd = gvdItem.getPropertyItem("query_definition_id");
            if (qd != null)
            {
                // The second OR branch does not restrict by item type, so the root query item's
                // type is compared here; definitions without a query definition are kept
                // unchecked.
                var parsedQd = new ParsedQueryDefinition(qd);
                if (parsedQd.RootQueryReference.ChildQueryItem.ItemTypeId != itemTypeId)
                {
                    // A mismatch is removed and i steps back, so the item that moved into slot i
                    // is visited next. Trace: [A mismatch, B match] removes A, then keeps B. Only
                    // when the mismatch is the sole remaining item, meaning every other one was
                    // already removed, does the method return an empty result instead.
                    if (gvd.getItemCount() > 1)
                    {
                        gvd.removeItem(gvdItem);
                        i = i - 1;
                    }
                    else
                    {
                        return _innovator.newResult(string.Empty);
                    }
                }
            }

            // The expanded query definition only served the check and is stripped before the list
            // is returned.
            gvdItem.removeProperty("query_definition_id");
        }

        return gvd;
    }

    /// <inheritdoc />
    public Item GetViewCard(string graphViewDefinitionId, string itemTypeId)
    {
        // A null id from the fallback chain means no level found a card, and then null is returned
        // instead of an item.
        var id = ResolveViewCardId(graphViewDefinitionId, itemTypeId);
        if (!string.IsNullOrEmpty(id))
        {
            var card = _innovator.newItem("gn_ViewCard", "get");
            card.setAttribute("select", "name,description,template_definition");
            // Only name, description and template_definition are fetched for the resolved id.
            card.setID(id);
            return card.apply();
        }

        return null;
    }

    /// <inheritdoc />
    public string ResolveViewCardId(string graphViewDefinitionId, string itemTypeId)
    {
        // Precedence runs from a card on the definition's node for this item type, to the
        // definition's default card for the type, to the system default for the type, to the
        // system default registered for ItemType itself. Each step runs only while the previous
        // one gave null or empty.
        var cardId = GetGraphViewNodeCardId(graphViewDefinitionId, itemTypeId);

        if (string.IsNullOrEmpty(cardId))
        {
            cardId = GetGVDDefaultCardId(graphViewDefinitionId, itemTypeId);
        }

        if (string.IsNullOrEmpty(cardId))
        {
            cardId = GetSystemDefaultCardId(itemTypeId);
        }

        if (string.IsNullOrEmpty(cardId))
        {
            cardId = GetItemTypeSystemDefaultCardId();
        }

        return cardId;
    }

    /// <inheritdoc />
    public string GetGraphViewNodeCardId(string graphViewDefinitionId, string itemTypeId)
    {
        // Node view templates are capped at one and related_id is not expanded, so the XPath below
        // reads a bare id as text.
        var nodeView = _innovator.newItem("gn_NodeViewTemplate", "get");
        nodeView.setAttribute("select", "related_id");
        nodeView.setAttribute("related_expand", "0");
        nodeView.setAttribute("maxRecords", "1");
        var viewCard = _innovator.newItem("gn_NodeViewDefinition", "get");
        viewCard.setAttribute("select", "id");
        viewCard.addRelationship(nodeView);
        var typeOfNode = _innovator.newItem("gn_NodeType", "get");
        typeOfNode.setAttribute("select", "itemtype_id");
        typeOfNode.setProperty("itemtype_id", itemTypeId);

        // Nodes are matched by the owning definition and by a node type whose itemtype_id equals
        // itemTypeId.
        var itemToGet = _innovator.newItem("gn_GraphViewNode", "get");
        itemToGet.setAttribute("select", "source_id,node_view_id");
        itemToGet.setProperty("source_id", graphViewDefinitionId);
        itemToGet.setPropertyItem("node_view_id", viewCard);
        itemToGet.setPropertyItem("node_type_id", typeOfNode);
        var result = itemToGet.apply();

        // Only the first result item's first template is read; a result without that path yields
        // null.
        var resultCardId = result.dom.SelectSingleNode(
                $"{Item.XPathResultItem}/node_view_id/Item/Relationships/Item/related_id")
            ?.InnerXml;
        return resultCardId;
    }

    private string GetGVDDefaultCardId(string graphViewDefinitionId, string itemTypeId)
    {
        // Looks up the definition-level default card for this item type; related_id stays
        // unexpanded, so its inner XML is the card id, or null when no row exists.
        var itemToGet = _innovator.newItem("gn_GVDefaultCard", "get");
        itemToGet.setAttribute("select", "source_id,itemtype_id,related_id");
        itemToGet.setAttribute("related_expand", "0");
        itemToGet.setAttribute("maxRecords", "1");
        itemToGet.setProperty("source_id", graphViewDefinitionId);
        itemToGet.setProperty("itemtype_id", itemTypeId);
        var result = itemToGet.apply();

        var resultCardId =
            result.dom.SelectSingleNode($"{Item.XPathResultItem}/related_id")?
                .InnerXml;

        return resultCardId;
    }

    private string GetSystemDefaultCardId(string itemTypeId)
    {
        var itemToGet = _innovator.newItem("gn_SystemDefaultCard", "get");
        itemToGet.setAttribute("select", "itemtype_id,view_card_id,poly_type_rank");
        itemToGet.setAttribute("maxRecords", "1");
        // Sorting by poly_type_rank with maxRecords 1 picks the lowest-ranked row when several
        // match the item type.
        itemToGet.setAttribute("orderBy", "poly_type_rank");
        itemToGet.setProperty("itemtype_id", itemTypeId);
        var result = itemToGet.apply();

        var resultCardId = result.dom.SelectSingleNode(
                $"{Item.XPathResultItem}/view_card_id")?
            .InnerXml;

        return resultCardId;
    }

    private string GetItemTypeSystemDefaultCardId()
    {
        // Finds the ItemType named "ItemType" and reuses the system default lookup with its id,
        // giving a card for item types that have none of their own.
        var itemToGet = _innovator.newItem("ItemType", "get");
        itemToGet.setProperty("name", "ItemType");
        var result = itemToGet.apply();

        return GetSystemDefaultCardId(result.getID());
    }

    #endregion
}
