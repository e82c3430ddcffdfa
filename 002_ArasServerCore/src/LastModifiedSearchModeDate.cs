/*
 * Caches the newest MODIFIED_ON value in the SEARCHMODE table, tied to the SearchMode item type
 * and to a fixed region id that also forms part of the cache key. GetInstance runs the query with
 * isolation hints. GetMaxModified wraps the same query without hints in an outer select that pairs
 * the maximum with a fixed label.
 */
using System;
using System.Collections;

using Aras.Server.Core.Abstractions.Internal;
using Aras.VisualBasic.CompilerServices;

namespace Aras.Server.Core
{
    [Serializable()]
    internal class LastModifiedSearchModeDate : Aras.IOME.ICacheable
    {
        private const string RegionId = "B68AD5DC6A444D809C0758BEF765B645";

        internal DateTime Value { get; set; }

        internal static CacheItemTypeRegion GetItemTypeDependencies()
        {
            return new CacheItemTypeRegion(new string[] { "SearchMode" }, RegionId);
        }

        internal static ArrayList GetKey()
        {
            return new ArrayList(new object[] { "LastModifiedSearchModeDate", RegionId });
        }

        /// <summary>
        /// An empty table makes MAX yield NULL, which maps to default(DateTime); the same value is
        /// kept if no row is read at all.
        /// </summary>
        internal static LastModifiedSearchModeDate GetInstance(IInnovatorDatabase connection)
        {
            var item = connection.ExecuteSelectCommand(GetSql(connection), GetParams());
            var modifiedOn = default(DateTime);
            if (!item.Eof)
            {
                modifiedOn = Conversions.ToDate(item[0].Equals(DBNull.Value) ? modifiedOn : item[0]);
            }
            return new LastModifiedSearchModeDate { Value = modifiedOn };
        }

        public string[] GetGuidsItemDependsOn()
        {
            // Returns no ids, so the entry is tied only to its item-type region.
            return new string[0];
        }

        internal static string GetMaxModified(IInnovatorDatabase connection)
        {
            return "SELECT max(res.maxModon), 'GetLastModifiedSearchModeDate' from (" + GetSql(connection, false) + ") as res";
        }

        private static string GetSql(IInnovatorDatabase connection, bool useSqlHints = true)
        {
            return "select Max([MODIFIED_ON]) maxModon from [SEARCHMODE]" + (useSqlHints ? connection.GetIsolationLevelSqlHintsForCacheQueries(true) : string.Empty);
        }

        internal static Aras.Server.Core.InnovatorDBCommandParameterCollection GetParams()
        {
            // Null, because the query takes no parameters.
            return null;
        }
    }
}
