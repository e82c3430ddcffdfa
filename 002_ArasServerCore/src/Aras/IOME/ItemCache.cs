using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Aras.IOME
{
    /// <summary>
    /// One cache segment: values stored under keys (lists of parts) and removed again when an item
    /// they depend on changes (see <see cref="ICacheable.GetGuidsItemDependsOn"/>). Shared by all
    /// requests, so every member locks.
    /// </summary>
    public class ItemCache
    {
        private readonly object _sync = new object();
        private readonly Dictionary<string, object> _values = new Dictionary<string, object>(StringComparer.Ordinal);
        private readonly Dictionary<string, HashSet<string>> _keysByItemId = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);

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
        /// Stores the value (null too) and records the ids it depends on.
        /// </summary>
        public void SetItem(ArrayList key, object value)
        {
            string describedKey = DescribeKey(key);
            lock (_sync)
            {
                RemoveKey(describedKey);
                _values[describedKey] = value;
                if (value is ICacheable cacheable)
                {
                    foreach (string id in cacheable.GetGuidsItemDependsOn() ?? Array.Empty<string>())
                    {
                        if (string.IsNullOrEmpty(id))
                        {
                            continue;
                        }

                        if (!_keysByItemId.TryGetValue(id, out HashSet<string> keys))
                        {
                            keys = new HashSet<string>(StringComparer.Ordinal);
                            _keysByItemId[id] = keys;
                        }

                        keys.Add(describedKey);
                    }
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
        /// Removes every value that depends on one of the item ids.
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
            }
        }

        /// <summary>
        /// The cached values that depend on the item id; null when there are none.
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
            if (_values.Remove(describedKey, out object old) && old is ICacheable cacheable)
            {
                foreach (string id in cacheable.GetGuidsItemDependsOn() ?? Array.Empty<string>())
                {
                    if (id != null && _keysByItemId.TryGetValue(id, out HashSet<string> keys))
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
