/*
 * Wraps the attributes that MacCurrentUserItemAttributesQuery collects. Each key becomes an
 * attribute key in that query's result, and each value supplies the SQL, the selected property and
 * the property type.
 */
namespace Aras.Server.Core.AccessControl.FetchPermissions.Mac.ItemAttributes
{
    using System.Collections.Generic;

    internal class MacCurrentUserItemAttributesQueryContext
    {
        public IReadOnlyDictionary<string, MacDerivedAttributeInfo> AttributesToCollect { get; }

        public MacCurrentUserItemAttributesQueryContext(IReadOnlyDictionary<string, MacDerivedAttributeInfo> attributesToCollect)
        {
            this.AttributesToCollect = attributesToCollect;
        }
    }
}
