/*
 * Wraps the attribute map that MacCurrentUserItemAttributesQuery.Ask reads; an empty map makes Ask
 * return an empty result, and null is not checked here.
 */
using System.Collections.Generic;

namespace Aras.Server.Core.InternalMethods.EnterpriseSearch.EnterpriseSearchPermissionHandler.Mac.ItemAttributes
{
    internal class MacCurrentUserItemAttributesQueryContext
    {
        public IReadOnlyDictionary<string, MacDerivedAttributeInfo> AttributesToCollect { get; }

        public MacCurrentUserItemAttributesQueryContext(IReadOnlyDictionary<string, MacDerivedAttributeInfo> attributesToCollect)
        {
            AttributesToCollect = attributesToCollect;
        }
    }
}
