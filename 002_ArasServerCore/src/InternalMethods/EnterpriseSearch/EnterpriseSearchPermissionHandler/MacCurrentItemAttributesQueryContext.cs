/*
 * Carries the inputs of MacCurrentItemAttributesQuery.Ask: derived attribute definitions keyed by
 * the name used in the result, the item IDs, and an item type name.
 */
using System.Collections.Generic;
using Aras.Server.Core.AccessControl.Mandatory.Queries;

namespace Aras.Server.Core.InternalMethods.EnterpriseSearch.EnterpriseSearchPermissionHandler
{
    internal class MacCurrentItemAttributesQueryContext
    {
        public IReadOnlyDictionary<string, MacDerivedAttributeInfo> AttributesToCollect { get; }
        
        /// <summary>
        /// Ask enumerates this once per attribute query and again while merging, so a lazy sequence
        /// is evaluated several times.
        /// </summary>
        public IEnumerable<string> ItemIdList { get; }
        
        public string ItemTypeName { get; }

        public MacCurrentItemAttributesQueryContext(
            IReadOnlyDictionary<string, MacDerivedAttributeInfo> attributesToCollect,
            IEnumerable<string> itemIdList,
            string itemTypeName)
        {
            this.AttributesToCollect = attributesToCollect;
            this.ItemIdList = itemIdList;
            this.ItemTypeName = itemTypeName;
        }
    }
}
