using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Aras.IOME
{
    /// <summary>
    /// One cache segment: values stored under keys (lists of parts) and removed again when an item
    /// they depend on changes (see <see cref="ICacheable.GetGuidsItemDependsOn"/>) or an id their key
    /// holds (a type's cache id, say) does. Shared by all requests, so every member locks.
    /// </summary>
    public class ItemCache
    {
        private readonly object _sync = new object();
        private readonly Dictionary<string, object> _values = new Dictionary<string, object>(StringComparer.Ordinal);
        private readonly Dictionary<string, HashSet<string>> _keysByItemId = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, string[]> _itemIdsByKey = new Dictionary<string, string[]>(StringComparer.Ordinal);

        /// <summary>
        /// The key's parts joined with '|'; equal parts make equal keys.
        /// </summary>
        public string DescribeKey(ArrayList key)
        {
            return string.Join("|", key.Cast<object>().Select(part => Convert.ToString(part, System.Globalization.CultureInfo.InvariantCulture)));
        }

        public bool ContainsKey(ArrayList key)
        {
            lock (_sync)
            {
                return _values.ContainsKey(DescribeKey(key));
            }
        }

        /// <summary>
        /// Null when nothing (or null) is stored under the key.
        /// </summary>
        public object GetItem(ArrayList key)
        {
            lock (_sync)
            {
                return _values.TryGetValue(DescribeKey(key), out object value) ? value : null;
            }
        }

        /// <summary>
        /// Stores the value (null too) and records the ids it depends on and those its key holds.
        /// </summary>
        public void SetItem(ArrayList key, object value)
        {
            string describedKey = DescribeKey(key);
            lock (_sync)
            {
                RemoveKey(describedKey);
                _values[describedKey] = value;
                string[] ids = key.OfType<string>()
                    .Concat((value as ICacheable)?.GetGuidsItemDependsOn() ?? Array.Empty<string>())
                    .Where(id => !string.IsNullOrEmpty(id))
                    .ToArray();
                _itemIdsByKey[describedKey] = ids;
                foreach (string id in ids)
                {
                    if (!_keysByItemId.TryGetValue(id, out HashSet<string> keys))
                    {
                        keys = new HashSet<string>(StringComparer.Ordinal);
                        _keysByItemId[id] = keys;
                    }

                    keys.Add(describedKey);
                }
            }
        }

        /// <summary>
        /// Removes the value under the key.
        /// </summary>
        public void Remove(ArrayList key)
        {
            lock (_sync)
            {
                RemoveKey(DescribeKey(key));
            }
        }

        /// <summary>
        /// Removes every value that depends on one of the item ids or whose key holds one.
        /// </summary>
        public void Remove(string[] itemIds)
        {
            lock (_sync)
            {
                foreach (string id in itemIds ?? Array.Empty<string>())
                {
                    if (id != null && _keysByItemId.TryGetValue(id, out HashSet<string> keys))
                    {
                        foreach (string describedKey in keys.ToList())
                        {
                            RemoveKey(describedKey);
                        }
                    }
                }
            }
        }

        public void Clear()
        {
            lock (_sync)
            {
                _values.Clear();
                _keysByItemId.Clear();
                _itemIdsByKey.Clear();
            }
        }

        /// <summary>
        /// The cached values that depend on the item id or whose key holds it; null when there are none.
        /// </summary>
        public List<ICacheable> GetItemsById(string itemId)
        {
            lock (_sync)
            {
                if (itemId == null || !_keysByItemId.TryGetValue(itemId, out HashSet<string> keys) || keys.Count == 0)
                {
                    return null;
                }

                return keys.Select(key => _values[key]).OfType<ICacheable>().ToList();
            }
        }

        private void RemoveKey(string describedKey)
        {
            if (_values.Remove(describedKey) && _itemIdsByKey.Remove(describedKey, out string[] ids))
            {
                foreach (string id in ids)
                {
                    if (_keysByItemId.TryGetValue(id, out HashSet<string> keys))
                    {
                        keys.Remove(describedKey);
                        if (keys.Count == 0)
                        {
                            _keysByItemId.Remove(id);
                        }
                    }
                }
            }
        }
    }
}
