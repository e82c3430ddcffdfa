/*
 * Creates new item versions, floats related items to newer generations, and keeps the current flag
 * on the latest generation.
 */
using System.Collections.Generic;
using System.Xml;

namespace Aras.Server.Core.Abstractions.Internal
{
    internal interface IVersionItem
    {
        void FloatItems(ItemTypeInfo versionedItemType, ItemTypeInfo itemTypeToFloat, string[] propertiesToUpdate, string[] allGenerationsIds, string[] idsToUpdate);
        /// <summary>
        /// Same as the overload above, but accepts IList instead of arrays for the three lists.
        /// </summary>
        void FloatItems(ItemTypeInfo versionedItemType, ItemTypeInfo itemTypeToFloat, IList<string> propertiesToUpdate, IList<string> allGenerationsIds, IList<string> idsToUpdate);
        /// <summary>
        /// idsToProcess and itemsInfo default to null, so callers that do not have them can omit
        /// both.
        /// </summary>
        void VersionItem(XmlDocument itemDom, VersionItemOptions options, XmlDocument responseDom, string[] idsToProcess = null, UpdatedItemInfoFromDb[] itemsInfo = null);
        void VersionItem(XmlDocument itemDom, XmlDocument responseDom);
        void EnsureCurrentFlagIsSetOnLastItemGeneration(ItemTypeInfo itemTypeInfo, ItemCriteria criteria);
    }
}
