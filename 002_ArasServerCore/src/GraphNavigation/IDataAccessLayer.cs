using System.Collections.Generic;
using Aras.IOM;

namespace Aras.Server.Core.GraphNavigation
{
  /// <summary>
  /// Interface for methods that get data using Innovator methods
  /// </summary>
  internal interface IDataAccessLayer
  {
    /// <summary>
    /// Gets a collection of items from the database.
    /// </summary>
    /// <param name="itemType"> The type of item we want to retrieve. </param>
    /// <param name="idList">
    /// A list of IDs of items we want to retrieve, separated by commas.
    /// </param>
    /// <param name="properties">
    /// A collection of the names of properties we want to retrieve.
    /// </param>
    /// <param name="relationships">
    /// A collection of item type to get relationships as.
    /// For example, if we want to retrieve Document item type where related_id = some GUID, pass string "Document" here.
    /// </param>
    /// <returns>
    /// A list of items retrieved from the database.
    /// </returns>
    IReadOnlyCollection<Item> GetItems(string itemType, string idList, IEnumerable<string> properties, IEnumerable<string> relationships);

    /// <summary>
    /// Gets a collection of items from the database.
    /// </summary>
    /// <param name="queryDefinitionItem">
    /// An XML item representing the Query Definition record we need to get items by.
    /// It should have a query string and the type of item this query is intended to query.
    /// In addition, it may have a date until we want the items to be in initial (only for Part) and
    /// lock permissions to get items with Edit permissions.
    /// </param>
    /// <returns>
    /// A list of items retrieved from the database.
    /// </returns>
    IReadOnlyCollection<Item> GetItems(Item queryDefinitionItem);

    /// <summary>
    /// Gets the collection of item types that the input item type is
    /// </summary>
    /// <param name="itemType">Name of the item type</param>
    /// <returns>A collection of the input item type's related item types</returns>
    IReadOnlyCollection<string> GetItemTypeRelationships(string itemType);

    /// <summary>
    /// Gets 'properties', 'form_display_properties' and 'grid_display_properties' properties of given item type.
    /// </summary>
    /// <param name="itemType">Name of the item type.</param>
    /// <returns>The dictionary <code>{ { 'item type property name', 'item type property label' } }</code>,</returns>
    Dictionary<string, string> GetItemTypeProperties(string itemType);

    /// <summary>
    /// Gets the Graph View Definition Items for the input Item Type
    /// </summary>
    /// <returns>An item containing all the Graph View Definitions related to the Item Type</returns>
    Item GetValidGraphViewDefinitions(string itemType);

    /// <summary>
    /// Gets the Graph View Loop Card Id for the Item Type.
    /// </summary>
    /// <param name="graphViewDefinitionId">ID of the Graph View Definition we want to look at.</param>
    /// <param name="itemTypeId">ID of the Item Type we want to retrieve the Card Id for.</param>
    /// <returns>The ID of the Card.</returns>
    string GetGraphViewNodeCardId(string graphViewDefinitionId, string itemTypeId);
  }
}
