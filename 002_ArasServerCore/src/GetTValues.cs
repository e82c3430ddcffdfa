/*
 * Returns T values, keyed by ArrayList, for keys missing in cache.
 */
using System.Collections;
using System.Collections.Generic;
using Aras.IOME;

namespace Aras.Server.Core;

internal delegate IDictionary<ArrayList, T> GetTValues<T>(IEnumerable<ArrayList> keysMissingInCache) where T : ICacheable;
