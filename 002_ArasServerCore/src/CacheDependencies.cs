/*
 * Holds the registered cache dependencies and finds those affected when item types change. A
 * dependency is affected when its region lists any of the given names, compared with
 * ItemTypeNameComparer; an empty list of names matches nothing.
 */
namespace Aras.Server.Core
{
    using System.Collections.Generic;
    using System.Linq;
    using Aras.Server.Core.Abstractions.Internal;

    internal class CacheDependencies : ICacheDependencies
    {
        public CacheDependencies(IEnumerable<ICacheableDependency> dependencies)
        {
            foreach (var dependency in dependencies)
            {
                this.Cacheables.Add(dependency);
            }
        }

        /// <summary>
        /// A HashSet, so dependencies that are equal by CacheableDependency.Equals are stored once.
        /// </summary>
        internal HashSet<ICacheableDependency> Cacheables { get; } = new HashSet<ICacheableDependency>();

        public bool HasDependence(List<string> affectedItemTypeNames)
        {
            return this.Cacheables.Any(x =>
                affectedItemTypeNames.Any(name => x.ItemTypeRegion.ItemTypes.Contains(name, ItemTypeNameComparer.Instance)));
        }

        public List<ICacheableDependency> GetICacheableList(List<string> affectedItemTypeNames)
        {
            return this.Cacheables.Where(x =>
                affectedItemTypeNames.Any(name => x.ItemTypeRegion.ItemTypes.Contains(name, ItemTypeNameComparer.Instance))).ToList();
        }

        public CacheSegmentType? GetSegmentType(System.Type type)
        {
            // Matches on the provider type given to the attribute, not on the class carrying it,
            // and returns null when nothing matches.
            return this.Cacheables.FirstOrDefault(x => x.Cacheable == type)?.CacheSegmentType;
        }

        public List<CacheSegmentType> GetCacheSegmentTypeList()
        {
            // Distinct collapses a segment that several dependencies share into one entry.
            return this.Cacheables.Select(dependency => dependency.CacheSegmentType).Distinct().ToList();
        }
    }
}
