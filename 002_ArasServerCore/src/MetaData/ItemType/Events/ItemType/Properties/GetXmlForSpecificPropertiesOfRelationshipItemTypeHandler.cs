/*
 * Produces add-request XML for four relationship system properties. source_id and related_id are
 * indexed item properties, behavior is a list property bound to the Item Behavior list, and
 * sort_order is an integer. The result is a run of sibling Item elements with no single root, so
 * it must be wrapped in an enclosing element before it can be parsed as a document.
 */
using Aras.Mediator;

namespace Aras.Server.Core.MetaData.ItemType.Events.ItemType.Properties;

internal sealed class GetXmlForSpecificPropertiesOfRelationshipItemTypeHandler : IActionHandler<GetXmlForSpecificPropertiesOfRelationshipItemType, string>
{
    private readonly ICacheList _cacheList;

    public GetXmlForSpecificPropertiesOfRelationshipItemTypeHandler(ICacheList cacheList)
    {
        _cacheList = cacheList;
    }
    
    /// <summary>
    /// The behavior data_source holds the id of the Item Behavior list, looked up by name in the
    /// list cache on every call. related_id sets only is_hidden2, unlike the other three, which
    /// also set is_hidden.
    /// </summary>
    public string Invoke(GetXmlForSpecificPropertiesOfRelationshipItemType action) =>
        $"<Item type='Property' action='add' doGetItem='0'>" +
        $"<is_required>0</is_required><is_indexed>1</is_indexed><is_keyed>0</is_keyed><is_hidden>1</is_hidden><is_hidden2>1</is_hidden2>" +
        $"<name>source_id</name>" +
        $"<data_type>item</data_type><readonly>0</readonly></Item>" +
        $"<Item type='Property' action='add' doGetItem='0'>" +
        $"<is_required>0</is_required>" +
        $"<is_indexed>1</is_indexed>" +
        $"<is_keyed>0</is_keyed>" +
        $"<is_hidden2>1</is_hidden2>" +
        $"<name>related_id</name>" +
        $"<data_type>item</data_type>" +
        $"<readonly>0</readonly>" +
        $"</Item>" +
        $"<Item type='Property' action='add' doGetItem='0'>" +
        $"<is_required>0</is_required>" +
        $"<is_indexed>0</is_indexed>" +
        $"<is_keyed>0</is_keyed>" +
        $"<is_hidden>1</is_hidden><is_hidden2>1</is_hidden2>" +
        $"<name>behavior</name>" +
        $"<data_type>list</data_type><data_source>{_cacheList.GetList("Item Behavior", CriteriaType.Name).Id}</data_source><stored_length>64</stored_length><readonly>0</readonly></Item>" +
        $"<Item type='Property' action='add' doGetItem='0'>" +
        $"<is_required>0</is_required><is_indexed>0</is_indexed><is_keyed>0</is_keyed><is_hidden>1</is_hidden><is_hidden2>1</is_hidden2>" +
        $"<name>sort_order</name>" +
        $"<data_type>integer</data_type><readonly>0</readonly></Item>";
}
