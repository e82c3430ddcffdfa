/*
 * Finds, for the given indexed item ids, the root items that link to them. The ids filter the
 * indexed table, ArrangeIds swaps each row so the indexed id is the key and the root id the value,
 * and each root id is written in a "root" element.
 */
using System.Collections.Generic;

namespace Aras.Server.Core.EnterpriseSearch
{
    internal class EnterpriseSearchGetRootsHandler : EnterpriseSearchGetLinkedHandler
    {
        public EnterpriseSearchGetRootsHandler(ICacheEnterpriseSearch cacheEnterpriseSerach, IDatabase database, Server.Core.Abstractions.Internal.IErrorLookup errorLookup)
            : base(cacheEnterpriseSerach, database, errorLookup)
        {
        }

        protected override string GetCriteriaTableAlias()
        {
            return ParsedDiscoveryPath.IndexedTableAlias;
        }
        
        protected override KeyValuePair<string, string> ArrangeIds(string rootId, string indexedId)
        {
            return new KeyValuePair<string, string>(indexedId, rootId);
        }

        protected override string GetLinkedItemTagName()
        {
            return "root";
        }
    }
}
