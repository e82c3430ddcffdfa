using System.Collections;
using System.Collections.Generic;
using Aras.IOME;

namespace Aras.Server.Core
{
    /// <summary>
    /// Delegate method, contain script for get element from database
    /// </summary>
    /// <typeparam name="T">Type witch implement <see cref="ICacheable"/></typeparam>
    /// <param name="key"><see cref="CacheKeyList"/></param>
    /// <returns><see cref="ICacheable"/> or null if element not found</returns>
    public delegate T GetCacheableValueForCache<T>(ArrayList key) where T : ICacheable;

    /// <summary>
    /// Delegate method, contain script for get elements from database
    /// </summary>
    /// <typeparam name="T">Type witch implement <see cref="ICacheable"/></typeparam>
    /// <param name="keysMissingInCache">List of <see cref="CacheKeyList"/></param>
    /// <returns>Dictionary of founded <see cref="ICacheable"/>, when key <see cref="CacheKeyList"/>, value <see cref="ICacheable"/></returns>
    public delegate IDictionary<ArrayList, T> GetCacheableValuesForCache<T>(IEnumerable<ArrayList> keysMissingInCache) where T : ICacheable;
}
