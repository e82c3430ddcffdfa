/*
 * Extension that appends a value to the list stored under a key, creating that list the first time
 * the key is seen. A null key makes ContainsKey throw.
 */
namespace Aras.Server.Core
{
    using System.Collections.Generic;

    internal static class DictHelper
    {
        internal static void AddToList<TKey, TValue>(
          this Dictionary<TKey, List<TValue>> dictionary,
          TKey key,
          TValue value)
        {
            if (!dictionary.ContainsKey(key))
                dictionary.Add(key, new List<TValue>());
            dictionary[key].Add(value);
        }
    }
}
