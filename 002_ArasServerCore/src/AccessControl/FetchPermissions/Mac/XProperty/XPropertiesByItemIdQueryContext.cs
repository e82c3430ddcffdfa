/*
 * Carries the item ids, the xProperty metadata to read (name, data type, required flag) and the
 * item type for the batch xProperty value query.
 */
using System.Collections.Generic;
using Aras.Server.Core.AccessControl.Mandatory;

namespace Aras.Server.Core.AccessControl.FetchPermissions.Mac.XProperty
{
    internal class XPropertiesByItemIdQueryContext
    {
        public IEnumerable<string> ItemIds { get; }
        public IEnumerable<AllowedXProperty> MetadataXProperties { get; }
        public ItemTypeInfo ItemType { get; }

        public XPropertiesByItemIdQueryContext(IEnumerable<string> itemIds, IEnumerable<AllowedXProperty> metadataXProperties, ItemTypeInfo itemType)
        {
            ItemIds = itemIds;
            MetadataXProperties = metadataXProperties;
            ItemType = itemType;
        }
    }
}
