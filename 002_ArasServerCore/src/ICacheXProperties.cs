namespace Aras.Server.Core
{
    /// <summary>
    /// Cached extended properties, classes and classification trees.
    /// </summary>
    internal interface ICacheXProperties
    {
        /// <summary>
        /// A null id list returns an empty dictionary. The result is keyed by the property id read
        /// back out of each cache key, so a duplicate id in the input yields one entry.
        /// </summary>
        IDictionary<string, PropertyInfo> GetXProperties(IEnumerable<string> propertyIds);

        /// <summary>
        /// This follows the same pattern as GetXProperties, but for classification trees.
        /// </summary>
        IDictionary<string, XClassificationTreeInfo> GetXClassificationTrees(IEnumerable<string> treeIds);

        /// <summary>
        /// This follows the same pattern as GetXProperties. Only the class loader also receives the
        /// Innovator variables cache.
        /// </summary>
        IDictionary<string, XClassInfo> GetXClasses(IEnumerable<string> classIds);
        ExplicitAllowedXPropertiesList GetExplicitAllowedXPropertiesList(string sourceId);

        /// <summary>
        /// A missing tree throws ArgumentException instead of returning null, so callers need no
        /// null check.
        /// </summary>
        XClassificationTreeInfo GetXClassificationTreeInfo(string id);
        XClassInfo GetXClassInfo(string classId);

        /// <summary>
        /// The id list is read from the database on every call, and only the definitions come from
        /// the cache. An empty table returns an empty list without touching the cache.
        /// </summary>
        ICollection<XClassificationTreeInfo> GetXClassificationTrees();

        /// <summary>
        /// This instance is passed to the loader, so building the allowed list can go through these
        /// same caches.
        /// </summary>
        XItemTypeAllowedPropertyList GetPolymorphicXProperties(string itemTypeId);
    }
}
