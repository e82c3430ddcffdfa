/*
 * Lists every Identity with its name, id and modified_on as a cacheable snapshot. GetInstance
 * packs the unordered rows into Value. GetMaxModified reduces the same query, built without hints,
 * to the latest modified_on under the label 'Identity'.
 */
using Aras.IOME;
using System;
using System.Collections;
using System.Collections.Generic;

namespace Aras.Server.Core
{
    [System.Serializable]
    internal class IdentityDates : ICacheable
    {
        /// <summary>
        /// Shared by GetKey and GetItemTypeDependencies, so the key and the region carry one id.
        /// </summary>
        private const string TypeCacheIdentityDatesId = "36F92EC1A0CF43C1801F50510D86FEAD";

        /// <summary>
        /// Contains a list of IdentityDates.
        /// </summary>
        internal List<MetaDataDate> Value { get; set; }

        internal static CacheItemTypeRegion GetItemTypeDependencies()
        {
            return new CacheItemTypeRegion(new[] { "Identity" }, TypeCacheIdentityDatesId);
        }

        internal static ArrayList GetKey()
        {
            return new ArrayList
            {
                "IdentityDates",
                TypeCacheIdentityDatesId
            };
        }

        internal static IdentityDates GetInstance(IInnovatorDatabase iInnovatorDatabase)
        {
            return new IdentityDates
            {
                Value = CacheHelper.PackItemsMetadata(iInnovatorDatabase.ExecuteSelectCommand(GetSql(iInnovatorDatabase), GetParams()))
            };
        }

        public string[] GetGuidsItemDependsOn()
        {
            return Array.Empty<string>();
        }

        internal static string GetMaxModified(IInnovatorDatabase innovatorDatabase)
        {
            // The inner query has no ORDER BY, so it can be used directly as the derived table
            // res.
            return "SELECT max(res.maxModon), 'Identity' from (" + GetSql(innovatorDatabase, false) + ") as res";
        }

        private static string GetSql(IInnovatorDatabase innovatorDatabase, bool useSqlHints = true)
        {
            var sqlHintsForCacheQueries = useSqlHints ? innovatorDatabase.GetIsolationLevelSqlHintsForCacheQueries() : string.Empty;

            // One row per identity with no aggregation; MODIFIED_ON is renamed maxModon to match
            // the other date queries.
            return "select [NAME], [ID], [MODIFIED_ON] maxModon from [IDENTITY]" + sqlHintsForCacheQueries;
        }

        internal static InnovatorDBCommandParameterCollection GetParams()
        {
            // The query has no placeholders, so no parameters are needed.
            return null;
        }
    }
}
