/*
 * Loads every LOCALE row into a fixed array held by a cacheable, enumerable list. GetInstance
 * sizes the array from the row count and fills it in read order. The cache key and the dependency
 * region use one fixed id, and GetGuidsItemDependsOn returns the locale ids so that a change to
 * any of them can drop the entry. The nested enumerator walks that same array.
 */
namespace Aras.Server.Core {
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using Aras.IOME;
    using Aras.Server.Core.Abstractions.Internal;

    [Serializable]
    internal class LocalesList : ICacheable, IEnumerable<LocalesList.LocaleInfo> {
        [NonSerialized]
        internal const string LocalesListFromCacheId = "60266B82BA1A4CBF877AD5F956165037";
        internal readonly LocaleInfo[] List = new LocaleInfo[0];

        /// <summary>
        /// The array length is count + 1. GetInstance passes RowsNumber - 1, so the length equals
        /// the row count: 3 rows give 2 and then 3 slots, while 0 rows give -1 and then an empty
        /// array.
        /// </summary>
        internal LocalesList(int count) {
            List = new LocaleInfo[count + 1];
        }

        [Serializable]
        internal class LocaleInfo {
            /// <summary>
            /// Reads the id, name, code and language columns of the current row.
            /// </summary>
            internal LocaleInfo(IInnovatorDataSet rs)
                : this(rs.GetValue<string>("id"), rs.GetValue<string>("name"), rs.GetValue<string>("code"), rs.GetValue<string>("language")) { }

            internal LocaleInfo(string id, string name, string code, string language) {
                Id = id;
                Name = name;
                Language = language;
                Code = code;
            }

            internal string Id { get; }
            internal string Name { get; }
            internal string Language { get; }
            internal string Code { get; }
        }

        private sealed class LocalesListEnumerator : IEnumerator<LocaleInfo>, IDisposable {
            public LocalesListEnumerator(LocaleInfo[] locales) {
                this._locales = locales;
            }

            private LocaleInfo[] _locales;
            /// <summary>
            /// _position starts at -1, so the first MoveNext moves to index 0. Reading Current
            /// before that, or past the end, turns the index error into InvalidOperationException.
            /// </summary>
            private int _position = -1;
            private bool _disposed = false;

            public LocaleInfo Current {
                get {
                    try {
                        return _locales[_position];
                    } catch (IndexOutOfRangeException) {
                        throw new InvalidOperationException();
                    }
                }
            }

            object IEnumerator.Current {
                get {
                    return Current;
                }
            }

            /// <summary>
            /// The position keeps advancing past the end, so every call after the last item returns
            /// false.
            /// </summary>
            public bool MoveNext() {
                _position++;
                return _position < _locales.Length;
            }

            public void Reset() {
                _position = -1;
            }

            /// <summary>
            /// Dispose only clears this enumerator's reference; the shared List array is untouched.
            /// </summary>
            private void Dispose(bool disposing) {
                if (!_disposed) {
                    _locales = null;
                }

                _disposed = true;
            }

            public void Dispose() {
                Dispose(true);
            }
        }

        internal static CacheItemTypeRegion GetItemTypeDependencies() {
            return new CacheItemTypeRegion(new[] { "Locale" }, LocalesListFromCacheId);
        }

        /// <summary>
        /// The key has no parameters, so all callers share one cache entry.
        /// </summary>
        internal static ArrayList GetKey() {
            ArrayList alkey = new ArrayList(3);
            alkey.Add("GetLocalesList");
            alkey.Add(LocalesListFromCacheId);
            return alkey;
        }

        internal static LocalesList GetInstance(IInnovatorDatabase connection) {
            string localesListSql = @"
SELECT loc.id id, loc.name name, loc.language language, loc.code code
FROM [LOCALE] loc" + connection.GetIsolationLevelSqlHintsForCacheQueries();
            var dataSet= connection.ExecuteSelectCommand(localesListSql, null);
            LocalesList newLocalesCache = new LocalesList(dataSet.RowsNumber - 1);

            if (dataSet.RowsNumber != 0) {
                int iterCount = 0;
                while (!dataSet.Eof) {
                    newLocalesCache.List[iterCount] = new LocaleInfo(dataSet);
                    iterCount++;
                    dataSet.MoveNext();
                }
            }
            return newLocalesCache;
        }

        public IEnumerator<LocaleInfo> GetEnumerator() {
            return new LocalesListEnumerator(this.List);
        }

        IEnumerator IEnumerable.GetEnumerator() {
            return GetEnumerator();
        }

        /// <summary>
        /// Returns the ids in array order, or an empty array when there are no locales.
        /// </summary>
        public string[] GetGuidsItemDependsOn() {
            if (List.Length == 0) {
                return new string[0];
            }

            string[] relatedItemsIds = new string[this.List.Length];
            for (int i = 0; i < this.List.Length; i++) {
                relatedItemsIds[i] = this.List[i].Id;
            }

            return relatedItemsIds;
        }
    }
}
