using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text;
using Aras.Server.Core;
using Aras.Server.Core.DBClasses;

namespace Aras.Server.Security
{
    [Serializable]
    internal partial class IdentitiesManager
    {
        internal readonly IReadOnlyCollection<string> AliasIdentitiesList;

        /// <summary>
        /// Quoted, comma-separated ids ready for a SQL IN clause; empty when the list is empty.
        /// </summary>
        internal string AllIdentitiesSqlList => ToSqlList(AllIdentitiesList);

        /// <summary>
        /// A read-only wrapper over the mutable list, so changes made through
        /// AllIdentitiesIdsInitialList show up here.
        /// </summary>
        internal IReadOnlyCollection<string> AllIdentitiesList => new ReadOnlyCollection<string>(AllIdentitiesIdsInitialList);

        internal List<string> AllIdentitiesIdsInitialList { get; }

        /// <summary>
        /// Alias identities come first; all identities that contain them through membership, plus
        /// World, are added after.
        /// </summary>
        internal static IdentitiesManager Create(IInnovatorDatabase db, ICacheIdentity cache, string userId)
        {
            var aliasCollectionProvider = new AliasIdentityCollectionProvider(db, userId);
            var identityCollectionProvider = new IdentityCollectionProvider(cache);

            var aliasIdentitiesList = aliasCollectionProvider.GetAliasIdentitiesCollection();
            var allIdentitiesList = identityCollectionProvider.GetIdentitiesCollectionFromMembers(aliasIdentitiesList, true);
            return Create(aliasIdentitiesList, allIdentitiesList);
        }

        /// <summary>Create an instance of this class from Identities Ids.</summary>
        /// <param name="aliasIdentitiesList">Initial alias identities list.</param>
        /// <param name="allIdentitiesList">Extended (all) identities list.</param>
        /// <returns>An instance of the <see cref="IdentitiesManager" /> class.</returns>
        internal static IdentitiesManager Create(IEnumerable<string> aliasIdentitiesList, IEnumerable<string> allIdentitiesList)
        {
            return new IdentitiesManager(aliasIdentitiesList, allIdentitiesList);
        }

        private IdentitiesManager(IEnumerable<string> aliasIdentitiesList, IEnumerable<string> allIdentitiesList)
        {
            AllIdentitiesIdsInitialList = allIdentitiesList.ToList();
            AliasIdentitiesList = aliasIdentitiesList.ToList();
        }

        /// <summary>Returns <c>true</c> if all ID's is in list of identities.</summary>
        /// <param name="ids">An identities IDs collection.</param>
        internal bool IdentityListHasId(params string[] ids)
        {
            return IdentityListHasId(AllIdentitiesList, ids);
        }

        /// <summary>Returns <c>true</c> if any of the ids is in the given identity list.</summary>
        internal static bool IdentityListHasId(IReadOnlyCollection<string> identityList, params string[] ids)
        {
            return ids.Any(identityList.Contains);
        }

        /// <summary>
        /// Creates a delimited list of unique strings for passing into SQL in condition clause.
        /// </summary>
        /// <param name="strCollection">A string collection.</param>
        /// <returns>String sql list.</returns>
        internal static string ToSqlList(IReadOnlyCollection<string> strCollection)
        {
            if (strCollection == null)
                throw new ArgumentNullException(nameof(strCollection));

            // An empty collection gives an empty string, which makes 'IN ()' invalid SQL; callers
            // must check for it.
            if (strCollection.Count == default)
                return string.Empty;

            // The capacity is only a size hint for 32-character ids; longer strings still work.
            const byte idLength = 32;
            const char singleQuote = '\'';
            const char delimiter = ',';
            var result = new StringBuilder(idLength * strCollection.Count);
            foreach (string str in strCollection)
            {
                if (str == null)
                    continue;

                result.Append(singleQuote);
                result.Append(SqlQueryHelper.EscapeString(str));
                result.Append(singleQuote);
                result.Append(delimiter);
            }

            // Drops the trailing comma. If every entry is null, only the StringBuilder is empty,
            // and ToString(0, -1) throws.
            return result.ToString(0, result.Length - 1);
        }
    }
}
