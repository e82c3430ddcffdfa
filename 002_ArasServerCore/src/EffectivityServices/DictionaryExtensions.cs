using System.Collections.Generic;

namespace Aras.Server.Core.EffectivityServices
{
    /// <summary>
    /// Defines extensions methods for <see cref="IDictionary{TKey,TValue}"/>.
    /// </summary>
    internal static class DictionaryExtensions
    {
        /// <summary>
        /// <p>Gets or creates a <paramref name="dictionary"/>'s value by key.</p>
        /// </summary>
        /// <typeparam name="TKey">Type of the dictionary keys</typeparam>
        /// <typeparam name="TValue">Type of the dictionary values</typeparam>
        /// <param name="dictionary"><p>Dictionary to get or create value from.</p></param>
        /// <param name="key"><p>Key of the value.</p></param>
        internal static TValue GetOrCreateValue<TKey, TValue>(this IDictionary<TKey, TValue> dictionary, TKey key)
            where TValue : new()
        {
            // Keys present in the dictionary are returned without change. Only a missing key
            // creates and stores a new TValue.
            if (dictionary == null)
            {
                throw new System.ArgumentNullException(nameof(dictionary));
            }
            if (key == null)
            {
                throw new System.ArgumentNullException(nameof(key));
            }

            TValue value;
            // ContainsKey followed by the indexer does two lookups. The method is not atomic, so
            // concurrent callers on a shared dictionary can race.
            if (!dictionary.ContainsKey(key))
            {
                value = new TValue();
                dictionary.Add(key, value);
            }
            else
            {
                value = dictionary[key];
            }

            return value;
        }
    }
}
