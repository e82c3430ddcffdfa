/*
 * Adds relationship-specific system properties to an ItemType update. It builds four Property
 * definitions (source_id, related_id, behavior and sort_order) keyed by the ItemType id. It then
 * merges a RelationshipType named after the ItemType through the add service, and only after that
 * appends the definitions as merge actions under the update item's Relationships element. A fault
 * in the merge throws before the update item is touched.
 */
using System.Security;
using System.Xml;
using Aras.Mediator;
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Core.MetaData.ItemType.Events.ItemType.BeforeUpdate;

internal sealed record AddRelationshipSpecificSystemProperties(XmlNode Item, string Id, string Name) : IAction;

internal sealed class AddRelationshipSpecificSystemPropertiesHandler : IActionHandler<AddRelationshipSpecificSystemProperties>
{
    private readonly IAddItem _addItem;

    public AddRelationshipSpecificSystemPropertiesHandler(IAddItem addItem)
    {
        _addItem = addItem;
    }
    
    public void Invoke(AddRelationshipSpecificSystemProperties action)
    {
        XmlNode item = action.Item;
        string id = action.Id;
        string name = action.Name;

        // Each where clause selects a Property by owner and name, so for an id ABC the first
        // clause reads source_id='ABC' AND name='source_id'; behavior gets its data source from a
        // nested get of the Item Behavior list.
        string renamePropertiesModifier =
            $"<augment>" +
            $"<Item type=\"Property\" where=\"source_id='{id}' AND name='source_id'\"><is_required>0</is_required><is_indexed>1</is_indexed><is_keyed>0</is_keyed><is_hidden>1</is_hidden><is_hidden2>1</is_hidden2><name>source_id</name><data_type>item</data_type><readonly>1</readonly></Item>" +
            $"<Item type=\"Property\" where=\"source_id='{id}' AND name='related_id'\"><is_required>0</is_required><is_indexed>1</is_indexed><is_keyed>0</is_keyed><name>related_id</name><data_type>item</data_type><readonly>0</readonly></Item>" +
            $"<Item type=\"Property\" where=\"source_id='{id}' AND name='behavior'\"><is_required>0</is_required><is_indexed>0</is_indexed><is_keyed>0</is_keyed><is_hidden>1</is_hidden><is_hidden2>1</is_hidden2><name>behavior</name><data_type>list</data_type><stored_length>64</stored_length><data_source>  <Item type='List' action='get' levels='0' select='id'><name>Item Behavior</name></Item></data_source><readonly>0</readonly></Item>" +
            $"<Item type=\"Property\" where=\"source_id='{id}' AND name='sort_order'\"><is_required>0</is_required><is_indexed>0</is_indexed><is_keyed>0</is_keyed><is_hidden>1</is_hidden><is_hidden2>1</is_hidden2><name>sort_order</name><data_type>integer</data_type><readonly>0</readonly></Item>" +
            $"</augment>";

        XmlDocument modDocument = BaseXml.CreateNewXMLDocument();
        modDocument.LoadXml(renamePropertiesModifier);
        // The Item nodes are taken here, before the same document is reloaded with the
        // RelationshipType request; the name in that request goes through SecurityElement.Escape
        // so markup characters cannot break the XML.
        XmlNodeList copiedProperties = modDocument.DocumentElement.SelectNodes("Item");

        //Create RelationshipType for this ItemType
        modDocument.LoadXml("<Item type='RelationshipType' action='merge'>" +
                            $"  <name>{SecurityElement.Escape(name)}</name>" +
                            $"  <relationship_id>{id}</relationship_id>" +
                            $"</Item>");

        XmlDocument result = BaseXml.CreateNewXMLDocument();
        _addItem.AddItem(modDocument, result);
        // A fault in the add result aborts the handler with that result as the exception payload.
        if (Soap.HasAnyFault(result))
        {
            throw new InnovatorServerException(result);
        }

        XmlNode relationshipsTag = GetOrCreateRelationshipsTag(item);
        foreach (XmlElement copiedProperty in copiedProperties)
        {
            // The template carries no action, so merge is set on each node; ImportNode is required
            // because the nodes belong to another XmlDocument.
            copiedProperty.SetAttribute("action", "merge");
            relationshipsTag.AppendChild(relationshipsTag.OwnerDocument.ImportNode(copiedProperty, true));
        }
    }

    /// <summary>
    /// Returns the item's first Relationships child, or appends a new empty one when none exists,
    /// so repeated calls share one element.
    /// </summary>
    private static XmlNode GetOrCreateRelationshipsTag(XmlNode item)
    {
        XmlNode relationshipsTag = item.SelectSingleNode("Relationships");
        return relationshipsTag ?? item.AppendChild(item.OwnerDocument.CreateElement("Relationships")); 
    }
}
