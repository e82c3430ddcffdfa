/*
 * Keeps non-null keys in an inner Dictionary, and keeps the null key as a presence flag plus a
 * value field, so each member branches on key == null. Count and enumeration combine both parts,
 * with the null entry yielded first.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Aras.Server.Core
{
	/// <summary>
	/// Dictionary with string keys that also accepts null as a key; the value of the null key is
	/// kept apart from the other entries.
	/// </summary>
	internal class StringDictionaryWithNullKey<TValue> : IDictionary<string, TValue>
	{
		private readonly Dictionary<string, TValue> _items = new Dictionary<string, TValue>();
		private bool _hasNullKey;
		private TValue _nullKeyValue;

		public TValue this[string key]
		{
			get
			{
				if (key != null)
				{
					return _items[key];
				}
				// A missing null key throws KeyNotFoundException, just as the inner dictionary
				// does for a missing non-null key.
				if (!_hasNullKey)
				{
					throw new KeyNotFoundException();
				}
				return _nullKeyValue;
			}
			set
			{
				if (key != null)
				{
					_items[key] = value;
					return;
				}
				// Setting the null key overwrites any earlier value without error; only Add
				// rejects a second null key.
				_hasNullKey = true;
				_nullKeyValue = value;
			}
		}

		/// <summary>
		/// Keys and Values build new lists on each call, so they are snapshots in enumeration order
		/// that do not follow later changes.
		/// </summary>
		public ICollection<string> Keys => this.Select(pair => pair.Key).ToList();

		public ICollection<TValue> Values => this.Select(pair => pair.Value).ToList();

		public int Count => _items.Count + (_hasNullKey ? 1 : 0);

		public bool IsReadOnly => false;

		public void Add(string key, TValue value)
		{
			if (key != null)
			{
				_items.Add(key, value);
				return;
			}
			if (_hasNullKey)
			{
				throw new System.ArgumentException("An item with the same key has already been added.");
			}
			// This line is reached only when no null key exists yet, so the setter marks the key
			// present.
			this[null] = value;
		}

		public void Add(KeyValuePair<string, TValue> item) => Add(item.Key, item.Value);

		public void Clear()
		{
			_items.Clear();
			_hasNullKey = false;
			// Resetting the stored value drops the reference to any object it held.
			_nullKeyValue = default(TValue);
		}

		public bool Contains(KeyValuePair<string, TValue> item)
			=> TryGetValue(item.Key, out var value) && EqualityComparer<TValue>.Default.Equals(value, item.Value);

		public bool ContainsKey(string key) => key != null ? _items.ContainsKey(key) : _hasNullKey;

		/// <summary>
		/// Writes Count entries starting at arrayIndex, null entry first; if the array is too
		/// short, it throws part way through, after some entries are already written.
		/// </summary>
		public void CopyTo(KeyValuePair<string, TValue>[] array, int arrayIndex)
		{
			foreach (var pair in this)
			{
				array[arrayIndex++] = pair;
			}
		}

		public IEnumerator<KeyValuePair<string, TValue>> GetEnumerator()
		{
			if (_hasNullKey)
			{
				yield return new KeyValuePair<string, TValue>(null, _nullKeyValue);
			}
			foreach (var pair in _items)
			{
				yield return pair;
			}
		}

		public bool Remove(string key)
		{
			if (key != null)
			{
				return _items.Remove(key);
			}
			bool had = _hasNullKey;
			_hasNullKey = false;
			_nullKeyValue = default(TValue);
			return had;
		}

		/// <summary>
		/// Removes the entry only when both key and value match; values are compared with the
		/// default equality comparer.
		/// </summary>
		public bool Remove(KeyValuePair<string, TValue> item) => Contains(item) && Remove(item.Key);

		public bool TryGetValue(string key, out TValue value)
		{
			if (key != null)
			{
				return _items.TryGetValue(key, out value);
			}
			value = _hasNullKey ? _nullKeyValue : default(TValue);
			return _hasNullKey;
		}

		IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
	}
}
