/*
 * Specializes the linked-item handler for GetIndexeds by supplying its hooks: criteria target the
 * root table alias, id pairs keep the root id first and the indexed id second, linked nodes are
 * named indexed, and each node also gets indexed_on and modified_on attributes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Xml;
using Aras.Server.Core.Abstractions;
using Aras.Server.Core.Abstractions.Internal;
using IErrorLookup = Aras.Server.Core.Abstractions.Internal.IErrorLookup;

namespace Aras.Server.Core.EnterpriseSearch
{
    /// <summary>
    /// Implements GetIndexeds method
    /// </summary>
    internal class EnterpriseSearchGetIndexedsHandler : EnterpriseSearchGetLinkedHandler
    {
        public EnterpriseSearchGetIndexedsHandler(
            ICacheEnterpriseSearch cacheEnterpriseSearch,
            IDatabase database,
            IErrorLookup errorLookup)
            : base(cacheEnterpriseSearch, database, errorLookup) 
        {
        }

        protected override string GetCriteriaTableAlias() => ParsedDiscoveryPath.RootTableAlias;

        /// <summary>
        /// The base receives the root id as the key and the indexed id as the value.
        /// </summary>
        protected override KeyValuePair<string, string> ArrangeIds(string rootId, string indexedId)
        {
            return new KeyValuePair<string, string>(rootId, indexedId);
        }

        protected override string GetLinkedItemTagName() => "indexed";

        /// <summary>
        /// Base attributes are written first. Each date is added only when set, in the same format
        /// the fetch response uses.
        /// </summary>
        protected override void SetAdditionalAttributes(EnterpriseSearchLinkedObject linkedObject, XmlElement linkedItemNode)
        {
            base.SetAdditionalAttributes(linkedObject, linkedItemNode);

            DateTime? indexedOn = linkedObject.IndexedOn;
            if (indexedOn != null)
                linkedItemNode.SetAttribute("indexed_on", ((DateTime)indexedOn).ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture));

            DateTime? modifiedOn = linkedObject.ModifiedOn;
            if (modifiedOn != null)
                linkedItemNode.SetAttribute("modified_on", ((DateTime)modifiedOn).ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture));
        }
    }
}
