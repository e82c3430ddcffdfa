/*
 * Builds the cached list of languages from the LANGUAGE table and marks the one whose name matches
 * the DefaultLanguage variable as default. LanguagesListCreator.GetInstance first checks whether
 * any language row exists. If none does, it returns a one-entry English list; otherwise it loads
 * every row into a LanguagesList. LanguagesList keeps the entries in a fixed array one slot longer
 * than the count passed to its constructor. It exposes them by index and through its own
 * enumerator, and supplies the cache key, the region and the dependency ids.
 */
using Aras.IOME;
using Aras.Server.Core.Abstractions.Internal;
using Aras.VisualBasic.CompilerServices;
using System;
using System.Collections;
using System.Collections.Generic;

namespace Aras.Server.Core
{
    [Serializable]
    internal class LanguagesList : ICacheable, IEnumerable<LanguagesList.LanguageInfo>
    {
        /// <summary>
        /// The same fixed id serves as the second element of the cache key and as the identifier
        /// passed to the cache region.
        /// </summary>
        [NonSerialized]
        internal static string LanguagesListFromCacheId = "E1D3E4EDDF954A9880136036745D2676";

        /// <summary>
        /// The constructor replaces this empty array with one of count + 1 slots. The slots start
        /// null until GetInstance fills them.
        /// </summary>
        internal readonly LanguageInfo[] List = new LanguageInfo[0];

        internal LanguagesList(int count)
        {
            // The argument is one less than the intended length. GetInstance passes RowsNumber -
            // 1, so 3 rows give LanguagesList(2) and an array of length 3. The fallback passes 0
            // for a single entry.
            List = new LanguageInfo[count + 1];
        }

        internal LanguageInfo this[int index] => List[index];
        internal int Length => List.Length;

        [Serializable]
        internal class LanguageInfo
        {
            internal LanguageInfo(string id, string name, string code, string suffix, string collation, bool isDefault)
            {
                Id = id;
                Name = name;
                Suffix = suffix;
                IsDefault = isDefault;
                Code = code;
                Collation = collation;
            }

            internal string Id { get; }
            internal string Name { get; }
            internal string Code { get; }
            internal string Suffix { get; }
            internal string Collation { get; }
            internal bool IsDefault { get; }
        }

        private sealed class LanguagesListEnumerator : IEnumerator<LanguageInfo>
        {
            private int _position = -1;
            private LanguageInfo[] _languages;
            private bool _disposed;

            public LanguagesListEnumerator(LanguageInfo[] languages)
            {
                _languages = languages;
            }

            public LanguageInfo Current
            {
                get
                {
                    // Reading before the first MoveNext, or after MoveNext has returned false,
                    // indexes out of range. That error is turned into InvalidOperationException.
                    try
                    {
                        return _languages[_position];
                    }
                    catch (IndexOutOfRangeException)
                    {
                        throw new InvalidOperationException();
                    }
                }
            }

            private Object Current1 => Current;

            object IEnumerator.Current => Current1;


            public bool MoveNext()
            {
                // Calls past the end keep incrementing the position and keep returning false.
                // Checked arithmetic makes the counter throw at int.MaxValue instead of wrapping
                // back into range.
                checked
                {
                    _position++;
                }
                return (_position < _languages.Length);
            }

            public void Reset()
            {
                _position = -1;
            }

            private void Dispose(bool disposing)
            {
                // Disposal only drops the enumerator's reference to the array. The array itself
                // still belongs to the LanguagesList.
                if (!_disposed)
                {
                    _languages = null;
                }
                _disposed = true;
            }

            public void Dispose()
            {
                Dispose(true);
            }
        }

        public string[] GetGuidsItemDependsOn()
        {
            // Ids come out in array order. Every slot must be filled before this is called,
            // because a null slot makes the loop throw.
            if (List.Length == 0)
            {
                return new string[0];
            }
            string[] LanguagesIds = new string[List.Length];
            for (int i = 0; i < List.Length; i++)
            {
                LanguagesIds[i] = List[i].Id;
            }
            return LanguagesIds;
        }

        public IEnumerator<LanguageInfo> GetEnumerator()
        {
            return new LanguagesListEnumerator(List);
        }

        private IEnumerator GetEnumerator1()
        {
            return GetEnumerator();
        }
        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator1();
        }

        /// <summary>
        /// Get <see cref="CacheItemTypeRegion"/> which contains all dependencies (that relates to ItemTypes) for <see cref="LanguagesList"/>.
        /// </summary>
        internal static CacheItemTypeRegion GetItemTypeDependencies()
        {
            return new CacheItemTypeRegion(new[] { "Language", "Variable" }, LanguagesListFromCacheId);
        }

        /// <summary>
        /// Get cache key for <see cref="LanguagesList"/>.
        /// </summary>
        internal static ArrayList GetKey()
        {
            var key = new ArrayList(3);
            key.Add("GetLanguagesFromCache");
            key.Add(LanguagesListFromCacheId);
            return key;
        }
    }

    /// <summary>
    /// Provides cache for list of languages
    /// IMPORTANT: Please don't use this cache, use <see cref="ILookupNameTranslator"/>
    /// which wraps this class instead this class itself.
    /// </summary>
    internal static class LanguagesListCreator
    {
        /// <summary>
        /// Get instance of <see cref="LanguagesList"/>.
        /// </summary>
        /// <param name="connection">Innovator database connection.</param>
        /// <returns>List of information about languages</returns>
        internal static LanguagesList GetInstance(IInnovatorDatabase connection)
        {
            bool emptyDBScheme = false;
            //trying to get any of the language records
            var parameters0 = new InnovatorDBCommandParameterCollection();
            // A single-row probe is enough to tell whether the table holds any language at all.
            string sqlString = "SELECT TOP (@int_1) [ID] FROM [LANGUAGE] " + connection.GetIsolationLevelSqlHintsForCacheQueries(true);
            parameters0.Add("@int_1", InnovatorDataType.integer_, 1);
            IInnovatorDataSet langs0 = connection.ExecuteSelectCommand(sqlString, parameters0);
            //if any record isn't found - destribution scheme isn't finished
            //in that case returning english language as list
            if (langs0.Eof)
            {
                emptyDBScheme = true;
            }
            LanguagesList result = null;
            if (emptyDBScheme)
            {
                // With no language rows, the result is one English entry with a fixed id, code en,
                // an empty suffix and the database_default collation, marked as default.
                var resultAtom = new LanguagesList.LanguageInfo("FAKEDLANGUAGEIDFAKEDLANGUAGEID32", "English", "en", string.Empty, "database_default", true);
                result = new LanguagesList(0);
                result.List[0] = resultAtom;
            }
            else
            {
                //getting rows of LANGUAGE table as LanguageInfo instances
                var parameters1 = new InnovatorDBCommandParameterCollection();
                parameters1.Add("@deflang", InnovatorDataType.string_, "DefaultLanguage");
                parameters1.Add("@str_0", InnovatorDataType.string_, "0");
                parameters1.Add("@str_1", InnovatorDataType.string_, "1");
                // The outer join keeps every language. IS_DEFAULT is "1" only for the language
                // whose name equals the value of the DefaultLanguage variable, and "0" for all
                // others.
                string sqlString1 = "SELECT [Item].[ID] [id], [Item].[NAME] [name], [Item].[CODE] [code], [Item].[SUFFIX] [suffix], [Item].[COLLATION] [collation], (CASE WHEN [v].[NAME]=@deflang THEN @str_1 ELSE @str_0 END) [IS_DEFAULT]  FROM [LANGUAGE] [Item] " + connection.GetIsolationLevelSqlHintsForCacheQueries(true) + "LEFT OUTER JOIN [Variable] [v] " + connection.GetIsolationLevelSqlHintsForCacheQueries(true) + "ON [Item].[NAME] = [v].[VALUE] AND [v].[NAME] = @deflang";
                IInnovatorDataSet langs1 = connection.ExecuteSelectCommand(sqlString1, parameters1);                //filling resulting cache with values
                // If the second query returns no rows, result stays null and null is returned.
                if (langs1.RowsNumber != 0)
                {
                    result = new LanguagesList(langs1.RowsNumber - 1);
                    int i = 0;
                    while (!langs1.Eof)
                    {
                        // Fills slots in row order. The IS_DEFAULT text is turned into the
                        // IsDefault bool through Conversions.ToBoolean.
                        result.List[i] = new LanguagesList.LanguageInfo(langs1.GetValue<string>("id"), langs1.GetValue<string>("name"), langs1.GetValue<string>("code"), langs1.GetValue<string>("suffix"), langs1.GetValue<string>("collation"), Conversions.ToBoolean(langs1["is_default", false]));
                        i++;
                        langs1.MoveNext();
                    }
                }
            }
            return result;
        }
    }
}
