/*
 * Declares item versioning operations that work on item type metadata and XML request and response
 * documents.
 */
using System.Collections.Generic;
using System.Xml;

namespace Aras.Server.Core
{
    internal interface IVersionItem
    {
        /// <summary>
        /// The array and IList overloads take the same three lists: properties to update, ids of
        /// all generations, and ids to update.
        /// </summary>
        void FloatItems(ItemTypeInfo versionedItemType, ItemTypeInfo itemTypeToFloat,
            string[] propertiesToUpdate, string[] allGenerationsIds, string[] idsToUpdate);

        void FloatItems(ItemTypeInfo versionedItemType, ItemTypeInfo itemTypeToFloat,
            IList<string> propertiesToUpdate, IList<string> allGenerationsIds ,
            IList<string> idsToUpdate);

        /// <summary>
        /// idsToProcess defaults to null, and the two-argument overload takes no options.
        /// </summary>
        void VersionItem(XmlDocument itemDom, VersionItemOptions options, XmlDocument responseDom, string[] idsToProcess = null);
        void VersionItem(XmlDocument itemDom, XmlDocument responseDom);
        void EnsureCurrentFlagIsSetOnLastItemGeneration(ItemTypeInfo itemTypeInfo, ItemCriteria criteria);
    }
}
