/*
 * Carries the inputs for collecting item attributes: a key-to-MacDerivedAttributeInfo map, the
 * item ids and the item type name. Each value is stored as passed, and ItemIdList is not
 * materialized.
 */
using System.Collections.Generic;

namespace Aras.Server.Core.InternalMethods.EnterpriseSearch.EnterpriseSearchPermissionHandler.Mac.ItemAttributes
{
    internal class MacCurrentItemAttributesQueryContext
    {
        public IReadOnlyDictionary<string, MacDerivedAttributeInfo> AttributesToCollect { get; }
        public IEnumerable<string> ItemIdList { get; }
        public string ItemTypeName { get; }

        public MacCurrentItemAttributesQueryContext(IReadOnlyDictionary<string, MacDerivedAttributeInfo> attributesToCollect,
            IEnumerable<string> itemIdList,
            string itemTypeName)
        {
            AttributesToCollect = attributesToCollect;
            ItemIdList = itemIdList;
            ItemTypeName = itemTypeName;
        }
    }
}
