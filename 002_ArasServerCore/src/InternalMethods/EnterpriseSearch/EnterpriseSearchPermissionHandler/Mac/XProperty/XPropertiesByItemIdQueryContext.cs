/*
 * Carries the item IDs, the allowed x-properties and the item type into the query that loads
 * x-property values per item.
 */
using System.Collections.Generic;

namespace Aras.Server.Core.InternalMethods.EnterpriseSearch.EnterpriseSearchPermissionHandler.Mac.XProperty
{
  internal class XPropertiesByItemIdQueryContext
  {
    public IEnumerable<string> ItemIds { get; }
    /// <summary>
    /// Each entry's Name is used for both its "$IS_DEFINED" column and its value column.
    /// </summary>
    public IEnumerable<AllowedXProperty> MetadataXProperties { get; }
    public ItemTypeInfo ItemType { get; }

    public XPropertiesByItemIdQueryContext(IEnumerable<string> itemIds,
      IEnumerable<AllowedXProperty> metadataXProperties, ItemTypeInfo itemType)
    {
      ItemIds = itemIds;
      MetadataXProperties = metadataXProperties;
      ItemType = itemType;
    }
  }
}
