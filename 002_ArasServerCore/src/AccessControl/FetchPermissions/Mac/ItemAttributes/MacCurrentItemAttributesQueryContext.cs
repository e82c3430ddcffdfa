/*
 * Immutable inputs for the derived attribute query: a map from attribute name to the SQL and
 * column information used to read it, the ids of the items to read, and the item type name.
 */
using System.Collections.Generic;

namespace Aras.Server.Core.AccessControl.FetchPermissions.Mac.ItemAttributes;

internal class MacCurrentItemAttributesQueryContext
{
    public IReadOnlyDictionary<string, MacDerivedAttributeInfo> AttributesToCollect { get; }
    /// <summary>
    /// The query joins these ids into one comma-separated SQL parameter.
    /// </summary>
    public IEnumerable<string> ItemIdList { get; }
    public string ItemTypeName { get; }

    public MacCurrentItemAttributesQueryContext(
        IReadOnlyDictionary<string, MacDerivedAttributeInfo> attributesToCollect,
        IEnumerable<string> itemIdList,
        string itemTypeName)
    {
        AttributesToCollect = attributesToCollect;
        ItemIdList = itemIdList;
        ItemTypeName = itemTypeName;
    }
}
