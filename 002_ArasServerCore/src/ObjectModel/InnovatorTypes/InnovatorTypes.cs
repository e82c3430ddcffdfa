/*
 * Provides two struct wrappers that create their backing collection lazily, so a default instance
 * works: every member calls Init before touching the field. MultilingualString maps language codes
 * to text with case-insensitive keys, and MultiValueList<T> forwards the IList<T> contract to a
 * List<T>. Because these are structs holding a reference, copies made after initialization share
 * one collection, while copies made before it each create their own. Both copy constructors build
 * a new collection.
 */
using System;
using System.Collections.Generic;

namespace Aras.Server.Core.Abstractions.Internal.ObjectModel.InnovatorTypes
{
    internal struct MultilingualString
    {
        private IDictionary<string, string> _dictionary;

        private void Init()
        {
            if (_dictionary == null)
            {
                // OrdinalIgnoreCase makes "en" and "EN" the same key, so setting one overwrites
                // the other.
                _dictionary = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            }
        }

        public MultilingualString(MultilingualString obj)
        {
            _dictionary = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // obj is passed by value, so reading LanguageCodes initializes only that copy and
            // leaves the caller's value as it was.
            foreach (var code in obj.LanguageCodes)
            {
                SetString(code, obj[code]);
            }
        }

        public IEnumerable<string> LanguageCodes
        {
            get
            {
                this.Init();
                return _dictionary.Keys;
            }
        }

        public void SetString(string code, string value)
        {
            // Null, empty and whitespace-only codes all raise ArgumentNullException.
            if (String.IsNullOrWhiteSpace(code))
            {
                throw new ArgumentNullException(nameof(code));
            }

            this.Init();
            _dictionary[code] = value;
        }

        public string GetString(string code)
        {
            this.Init();
            // A code that was never set throws KeyNotFoundException rather than returning null.
            return _dictionary[code];
        }

        #region Operations overloads

        public string this[string code]
        {
            get { return GetString(code); }
            set { SetString(code, value); }
        }

        #endregion
    }

    internal struct MultiValueList<T> : IList<T>
    {
        private List<T> _list;

        /// <summary>
        /// When the struct is used through IList&lt;T&gt; it is boxed, and initialization then
        /// happens on the boxed copy; an uninitialized original stays without a list.
        /// </summary>
        private void Init()
        {
            if (this._list == null)
            {
                this._list = new List<T>();
            }
        }

        public MultiValueList(MultiValueList<T> obj)
        {
            this._list = new List<T>();
            foreach (var value in obj)
            {
                this._list.Add(value);
            }
        }

        #region IList<T> Members

        public int IndexOf(T item)
        {
            Init();
            return _list.IndexOf(item);
        }

        public void Insert(int index, T item)
        {
            Init();
            _list.Insert(index, item);
        }

        public void RemoveAt(int index)
        {
            Init();
            _list.RemoveAt(index);
        }

        public T this[int index]
        {
            get
            {
                Init();
                return _list[index];
            }
            set
            {
                Init();
                _list[index] = value;
            }
        }

        #endregion

        #region ICollection<T> Members

        public void Add(T item)
        {
            Init();
            _list.Add(item);
        }

        public void Clear()
        {
            Init();
            _list.Clear();
        }

        public bool Contains(T item)
        {
            Init();
            return _list.Contains(item);
        }

        public void CopyTo(T[] array, int arrayIndex)
        {
            Init();
            _list.CopyTo(array, arrayIndex);
        }

        public int Count
        {
            get
            {
                Init();
                // On a value that was never used, Count is 0, because Init first creates an empty
                // list.
                return ((IList<T>) _list).Count;
            }
        }

        public bool IsReadOnly
        {
            get
            {
                Init();
                return ((IList<T>) _list).IsReadOnly;
            }
        }

        public bool Remove(T item)
        {
            Init();
            return ((IList<T>) this._list).Remove(item);
        }

        #endregion

        #region IEnumerable<T> Members

        public IEnumerator<T> GetEnumerator()
        {
            Init();
            return ((IList<T>) _list).GetEnumerator();
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            Init();
            return ((System.Collections.IList) _list).GetEnumerator();
        }

        #endregion
    }
}
