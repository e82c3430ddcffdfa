/*
 * Contract for looking up cache segments by type and finding the dependencies affected by a list
 * of item type names.
 */
using System;
using System.Collections.Generic;

namespace Aras.Server.Core
{
    internal interface ICacheDependencies
    {
        CacheSegmentType? GetSegmentType(Type type);
        List<CacheSegmentType> GetCacheSegmentTypeList();
        bool HasDependence(List<string> affectedItemTypeNames);
        List<ICacheableDependency> GetICacheableList(List<string> affectedItemTypeNames);
    }
}
